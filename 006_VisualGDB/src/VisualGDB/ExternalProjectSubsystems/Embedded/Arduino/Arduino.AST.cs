/*
 * Plain data model of an Arduino build: core, sketch and libraries with the GCC call for each
 * source file, known headers with their library folders, function prototypes, known-library
 * metadata, the link command and the build properties as key-value pairs. Only
 * ExpectedPropertiesFile and ToBasicLibrary compute anything, and the ToString overrides return
 * the input file or name for display.
 */
using System;
using System.IO;
using PropertyDictionary = VisualGDBProjectHelpers.PropertyDictionary;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
    public class ArduinoCodeModel
    {
        public Library Core, Sketch;
        public Library[] Libraries;
        public KnownHeader[] KnownHeaders;
        public FunctionPrototype[] Prototypes;
        public KnownLibrary[] KnownLibraries;
        public string LinkerCommandLine;

        public PropertyDictionary.KeyValue[] BuildProperties;

        public class GCCInvocation
        {
            public string GCC, InputFile, ObjectFile;
            public string[] Arguments;
            public override string ToString()
            {
                return InputFile;
            }
        }

        public class Library
        {
            public string Name, SourceDirectory, ArchiveFile;
            public GCCInvocation[] Invocations;
            public override string ToString()
            {
                return Name;
            }

            /// <summary>
            /// Takes the parent of SourceDirectory, so "C:\libs\Foo\src" gives
            /// "C:\libs\Foo\library.properties"; with a trailing separator, "C:\libs\Foo\src\", the
            /// parent is the src folder itself. A null SourceDirectory makes Path.Combine throw.
            /// </summary>
            public string ExpectedPropertiesFile => Path.Combine(Path.GetDirectoryName(SourceDirectory), "library.properties");
        }

        public class KnownHeader
        {
            public string Name;
            public string[] LibraryDirectories;
            public override string ToString()
            {
                return Name;
            }
        }

        public struct KnownLibrary
        {
            public string Folder, SrcFolder, UtilityFolder;

            public string Name, RealName;
            public bool IsLegacy;
            
            public string Version, Author, Maintainer, Sentence, Paragraph, URL, Category, License;

            public BasicKnownLibrary ToBasicLibrary()
            {
                // Copies only the two folder paths; name, version and the other metadata are
                // dropped.
                return new BasicKnownLibrary { Folder = Folder, SrcFolder = SrcFolder };
            }
        }

        public class FunctionPrototype
        {
            public string FunctionName, File, Prototype, Modifiers;
            public int Line;
        }

        public struct BasicKnownLibrary
        {
            public string Folder, SrcFolder;
        }
    }
}
