/*
 * Plain data holders for an Arduino package index (packages holding platforms, boards and tools,
 * with per-host tool archives) and a library index, plus PackageKey. PackageKey reduces a
 * dependency, library, tool or platform to a packager/name/version triple that compares and hashes
 * without regard to case. That lets records from different parts of the index be matched against
 * each other, for example a platform's tool requirement against the tools a package offers.
 */
using System;
using System.Collections.Generic;

namespace VisualGDB.Backend.Arduino {
    public static partial class ArduinoPackageTypes {
        public struct ArduinoBoard {
            public string name;

            public override string ToString() {
                return name;
            }
        }

        /// <summary>
        /// A platform's requirement on a tool, naming it by packager, tool name and version;
        /// ToString gives text such as "pkg: tool 1.0".
        /// </summary>
        public struct ArduinoDependency {
            public string packager;
            public string name;
            public string version;

            public override string ToString() {
                return packager + ": " + name + " " + version;
            }
        }

        /// <summary>
        /// One downloadable archive of a tool for a single host; unlike ArduinoLibrary.size, size
        /// is kept here as a string.
        /// </summary>
        public struct ArduinoToolPackage {
            public string host;
            public string url;
            public string archiveFileName;
            public string checksum;
            public string size;

            public override string ToString() {
                return archiveFileName;
            }
        }
        
        /// <summary>
        /// For PackageKey, a platform is identified by its architecture rather than its name.
        /// </summary>
        public class ArduinoPlatform : IResolvedArduinoDependency {
            public string name;
            public string architecture;
            public string version;
            public string category;
            public string url;
            public string archiveFileName;
            public string checksum;
            public string size;
            public ArduinoBoard[] boards;
            /// <summary>
            /// Each entry names a tool as a packager/name/version triple, which
            /// PackageKey(ArduinoDependency) turns into a key comparable with
            /// PackageKey(ArduinoPackage, ArduinoTool).
            /// </summary>
            public ArduinoDependency[] toolsDependencies;

            public override string ToString() {
                return name;
            }
        }

        public class ArduinoPackage {
            public string name;
            public string maintainer;
            public string websiteURL;
            public string email;
            public ArduinoPlatform[] platforms;
            public ArduinoTool[] tools;
            public ArduinoHelp help;

            public override string ToString() {
                return name;
            }

            public struct ArduinoHelp {
                public string online;
                public override string ToString() {
                    return online;
                }
            }
        }

        public class ArduinoPackageList {
            public ArduinoPackage[] packages;
        }

        public struct ArduinoLibrary {
            public string name;
            public string version;
            public string author;
            public string maintainer;
            public string sentence;
            public string paragraph;
            public string website;
            public string category;
            public string[] architectures;
            public string[] types;
            public string repository;
            public string url;
            public string archiveFileName;
            public string checksum;
            public int size;

            public override string ToString() {
                return name;
            }
        }

        public class ArduinoLibraryList {
            public ArduinoLibrary[] libraries;
        }

        /// <summary>
        /// Identity triple shared by all record kinds; equality and hashing ignore case, so keys
        /// built from differently cased index entries still match.
        /// </summary>
        public struct PackageKey {
            public string Packager;
            public string Name;
            public string Version;

            public PackageKey(ArduinoDependency dep) {
                this.Packager = dep.packager;
                this.Name = dep.name;
                this.Version = dep.version;
            }

            /// <summary>
            /// Libraries have no packager field, so the author fills the Packager slot.
            /// </summary>
            public PackageKey(ArduinoLibrary lib) {
                this.Packager = lib.author;
                this.Name = lib.name;
                this.Version = lib.version;
            }

            public PackageKey(ArduinoPackage pkg, ArduinoTool tool) {
                this.Packager = pkg.name;
                this.Name = tool.name;
                this.Version = tool.version;
            }

            public PackageKey(string packager, ArduinoTool tool) {
                this.Packager = packager;
                this.Name = tool.name;
                this.Version = tool.version;
            }

            /// <summary>
            /// Name takes the platform's architecture, not platform.name, so a platform key lines
            /// up with the architecture part of its identity.
            /// </summary>
            public PackageKey(ArduinoPackage pkg, ArduinoPlatform platform) {
                this.Packager = pkg.name;
                this.Name = platform.architecture;
                this.Version = platform.version;
            }

            public PackageKey(string packager, ArduinoPlatform platform) {
                this.Packager = packager;
                this.Name = platform.architecture;
                this.Version = platform.version;
            }

            public PackageKey(string packager, string name, string version) {
                this.Packager = packager;
                this.Name = name;
                this.Version = version;
            }

            /// <summary>
            /// Each part is lowercased and compared, and all three must agree; a null part equals
            /// only another null, not an empty string. Example: "Arduino:AVR:1.8.3" equals
            /// "arduino:avr:1.8.3", but not "arduino:avr:1.8.4".
            /// </summary>
            public override bool Equals(object obj) {
                if (!(obj is PackageKey))
                    return false;

                PackageKey k2 = (PackageKey)obj;
                if (Packager?.ToLower() == k2.Packager?.ToLower())
                    if (Name?.ToLower() == k2.Name?.ToLower())
                        if (Version?.ToLower() == k2.Version?.ToLower())
                            return true;
                return false;
            }

            /// <summary>
            /// Lowercases the parts exactly as Equals does, so keys that are equal hash the same; a
            /// change to either method must be mirrored in the other before keys are used in
            /// dictionaries.
            /// </summary>
            public override int GetHashCode() {
                int hashCode = -1718066904;
                hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Packager?.ToLower());
                hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name?.ToLower());
                hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Version?.ToLower());
                return hashCode;
            }

            public enum PartialMatchKind {
                PackagerAndName,
                NameOnly
            }

            /// <summary>
            /// Version is never compared here; NameOnly also skips the packager. Example: "a:Foo:1"
            /// against "b:foo:2" passes NameOnly but fails PackagerAndName.
            /// </summary>
            public bool IsPartialMatch(PackageKey key2, PartialMatchKind kind) {
                if (this.Name?.ToLower() != key2.Name?.ToLower())
                    return false;

                if (kind == PartialMatchKind.PackagerAndName && this.Packager?.ToLower() != key2.Packager?.ToLower())
                    return false;

                return true;
            }

            /// <summary>
            /// With a null version the text drops the trailing part, giving "pkg:name" instead of
            /// "pkg:name:1.0".
            /// </summary>
            public override string ToString() {
                if (Version == null)
                    return Packager + ":" + Name;

                return Packager + ":" + Name + ":" + Version;
            }
        }

        /// <summary>
        /// systems lists the tool's archives, one per host, that can be downloaded.
        /// </summary>
        public struct ArduinoTool : IResolvedArduinoDependency {
            public string name;
            public string version;
            public ArduinoToolPackage[] systems;
        }
    }
}
