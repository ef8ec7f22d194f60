/*
 * Holds one Android framework's description as read from XML: its identity, source layout, samples
 * and settings for a Windows build. Directory lists are stored as written and resolved on demand
 * against a source root. That root is MainSourceDirectory when it is absolute, otherwise a path
 * relative to the folder of XMLFilePath, or that folder itself when MainSourceDirectory is empty.
 * XMLFilePath is excluded from serialization, so the absolute paths depend on it being filled in
 * separately.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using System.IO;
using System.Xml;
using VisualGDB;
using MeldeTia.Tools;

namespace VisualGDB.Android.Frameworks
{
    public class AndroidFramework
    {
        public string Name;
        public string UniqueID;
        public string Version;
        public string MainSourceDirectory;
        public string[] JavaModuleDirectories;
        public string[] NDKModuleDirectories;
        public AdvancedProjectTemplate[] Samples;
        public WindowsPortSettings WindowsPort;
        
        [System.Xml.Serialization.XmlIgnore()]
        public string XMLFilePath;
        [System.Xml.Serialization.XmlIgnore()]
        private string AbsoluteSourceRoot
        {
            get
            {
                if (string.IsNullOrEmpty(MainSourceDirectory))
                    return Path.GetDirectoryName(XMLFilePath);
                else if (PathUtils.IsAbsolute(MainSourceDirectory))
                    return MainSourceDirectory;
                else return Path.Combine(Path.GetDirectoryName(XMLFilePath), MainSourceDirectory);
            }
        }
        [System.Xml.Serialization.XmlIgnore()]
        public string[] AbsoluteNDKModuleDirectories { get { return ConvertDirectoriesToAbsolute(NDKModuleDirectories); } }

        public string[] ConvertDirectoriesToAbsolute(string[] dirs)
        {
            // A null list stays null rather than becoming empty.
            if (dirs == null)
                return null;
            string[] rv = new string[dirs.Length];
            string root = AbsoluteSourceRoot;
            for (int i = 0; i < dirs.Length; i++)
            {
                // Each entry is resolved on its own. An empty entry means the root itself, and a
                // leading $ is kept as written. An absolute path passes unchanged, and anything
                // else is joined to the root, so root C:\fw with "jni" gives C:\fw\jni.
                if(string.IsNullOrEmpty(dirs[i]))
                    rv[i] = root;
                else if (dirs[i][0] == '$')
                    rv[i] = dirs[i];
                else if (PathUtils.IsAbsolute(dirs[i]))
                    rv[i] = dirs[i];
                else
                    rv[i] = Path.Combine(root, dirs[i]);
            }
            return rv;
       }

        [System.Xml.Serialization.XmlIgnore()]
        public string[] AbsoluteJavaReferenceDirectories { get { return ConvertDirectoriesToAbsolute(JavaModuleDirectories); } }
        public override string ToString()
        {
            return Name;
        }

        public class ReferencedProject
        {
            public int MinVSVersion;
            public string RelativePath;
            /// <summary>
            /// The int.MaxValue default means no upper version bound unless the XML sets one. The
            /// same holds for WindowsPortSettings.MaxVSVersion.
            /// </summary>
            public int MaxVSVersion = int.MaxValue;
        }
        public class WindowsPortSettings
        {
            public string[] IncludeDirectories;
            public string[] PreprocessorMacros;
            public string AdditionalDependencies;
            public string[] AdditionalLibraryDirectories;
            public string InitFile;
            public ReferencedProject[] ReferencedProjects;
            public string DebugDirectoryName;
            public string ReleaseDirectoryName;
            public string LaunchSubdirectory;
            public int MinVSVersion;
            public int MaxVSVersion = int.MaxValue;
        }
    }
}
