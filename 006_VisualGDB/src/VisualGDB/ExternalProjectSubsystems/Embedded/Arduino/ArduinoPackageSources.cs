/*
 * Lists package index sources, each with an id, URL, display name and a flag for sources that
 * start disabled.
 */
using VisualGDBProjectHelpers;
using Dravidor;
using MeldeTia;
using System.Xml.Serialization;
using VisualGDB.Backend;
using VisualGDB.Backend.AdvancedProjectHelpers;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
    public class ArduinoPackageSources
    {
        public Source[] Sources;

        public struct Source
        {
            public string ID, URL, Name;
            public bool DefaultDisabled;
        }
    }
}
