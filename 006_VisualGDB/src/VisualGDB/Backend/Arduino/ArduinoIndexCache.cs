/*
 * Serializable list of cached URLs, each with an expiration time. An entry counts as valid only
 * while the current local time is before its expiration time.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.Serialization;
using MeldeTia.Tools;

namespace VisualGDB.Backend.Arduino
{
    public class ArduinoIndexCache
    {
        public List<Entry> Entries = new List<Entry>();

        public struct Entry
        {
            public string URL;
            public DateTime ExpirationTime;

            [XmlIgnore]
            public bool IsValid { get { return DateTime.Now < ExpirationTime; } }
        }
    }
}
