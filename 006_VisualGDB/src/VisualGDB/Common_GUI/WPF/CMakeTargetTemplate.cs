/*
 * Plain settings for one target template that XmlSerializer reads and writes as public fields.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xml.Serialization;
using System.IO;

namespace VisualGDB.Common_GUI.WPF
{
    public class CMakeTargetTemplate
    {
        public string Name;
        public string FileNameBase;
        public string CMakeStatementTemplate;
        public string[] SourceFileTemplates;
        public string[] ExtraFileTemplates;
        public string Icon;

        /// <summary>
        /// Skipped by XmlSerializer, so it must be filled in after loading.
        /// </summary>
        [XmlIgnore]
        public string Directory;
    }
}
