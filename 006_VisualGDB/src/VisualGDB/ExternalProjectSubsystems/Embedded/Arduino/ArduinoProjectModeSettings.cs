/*
 * Sketch layout settings: a sketch subdirectory defaulting to "sketches", a virtual root folder,
 * other files and the main sketch; GetAllSketchFiles flattens the folder tree into a new list.
 */
using System.Collections.Generic;
using VisualGDB.Backend.AdvancedProjectHelpers;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
    public class ArduinoProjectModeSettings : AdvancedProjectModeSettingsBase
    {
        public string SketchSubdirectory = "sketches";
        public VirtualSourceFolder RootSketchFolder = new VirtualSourceFolder();
        public List<string> OtherFiles = new List<string>();
        public string MainSketchFile;

        public List<string> GetAllSketchFiles()
        {
            var list = new List<string>();
            RootSketchFolder.EnumerateFilesRecursively(list);
            return list;
        }
    }
}
