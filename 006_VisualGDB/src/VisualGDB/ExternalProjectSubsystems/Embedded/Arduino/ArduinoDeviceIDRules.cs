/*
 * Rules that map a board's target id and build parameters to a device id, each carrying extra data
 * such as a memory map, a terminal reset sequence and a BSP id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDBProjectHelpers;
using Dravidor;
using MeldeTia;
using System.Xml.Serialization;
using VisualGDB.Backend;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Common_GUI.WPF;
using BSPEngine;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
    public class ArduinoDeviceIDRules
    {
        public Rule[] Rules;
        public ArduinoVariableNames VariableNames;

        public class Rule
        {
            public SerializableRegex TargetRegex;
            public string ParameterName;
            public SerializableRegex ParameterRegex;
            public string DeviceIDFormat;
            public AdvancedMemoryMap MemoryMap;
            public string TerminalResetSequence;

            public string BSPID;

            public bool IsMatch(string targetID, Dictionary<string, string> dict, out string deviceID)
            {
                deviceID = null;
                if (!TargetRegex.IsMatch(targetID))
                    return false;
                // Without a parameter test, the raw format becomes the device id, neither
                // formatted nor upper-cased.
                if (ParameterName == null || ParameterRegex == null)
                {
                    deviceID = DeviceIDFormat;
                    return true;
                }
                if (!dict.TryGetValue(ParameterName ?? "", out var value))
                    return false;
                var m = ParameterRegex.Match(value);
                if (!m.Success)
                    return false;
                if (DeviceIDFormat != null)
                    deviceID = string.Format(DeviceIDFormat, m.Groups.Cast<object>().ToArray()).ToUpper();
                return true;
            }
        }
    }
}
