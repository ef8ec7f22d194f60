using System.Xml.Serialization;
using BSPEngine;

namespace VisualGDB.Backend.Subsystems.Debugging
{
    /// <summary>
    /// Debug settings of an embedded project: the debug method (its ID and its own configuration
    /// node) that connects gdb to the device.
    /// </summary>
    public class EmbeddedDebugSubsystemSettings : DebugSubsystemSettingsBase
    {
        public DebugMethodReference DebugMethod;
    }
}
