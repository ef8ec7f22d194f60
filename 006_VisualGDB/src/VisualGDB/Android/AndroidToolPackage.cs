/*
 * Describes one installable Android tool package by its type, with a license text and the
 * directory name that type maps to; neither of these two is serialized to XML.
 */
using System;
using System.Xml.Serialization;

namespace VisualGDB.Android
{
    public class AndroidToolPackage : Wizard.Toolchains.Installation.AndroidFrameworkPackage
    {
        public enum AndroidPackageType
        {
            /// <summary>
            /// Unknown is the default value, and ToolSubdirectory throws for it.
            /// </summary>
            Unknown,
            SDK,
            NDK,
            JDK,
            ANT,
            HAXM,
        }

        public AndroidPackageType PackageType;

        [XmlIgnore]
        public string LicenseText;

        [XmlIgnore]
        public string ToolSubdirectory
        {
            // Combines a fixed prefix with the inherited PackageVersion, e.g. NDK with version "X"
            // gives "android-ndk-X". HAXM yields null, and any other type throws.
            get
            {
                switch (PackageType)
                {
                    case AndroidPackageType.SDK: return "android-sdk-" + PackageVersion;
                    case AndroidPackageType.NDK: return "android-ndk-" + PackageVersion;
                    case AndroidPackageType.JDK: return "jdk-" + PackageVersion;
                    case AndroidPackageType.ANT: return "ant-" + PackageVersion;
                    case AndroidPackageType.HAXM: return null;
                }

                throw new Exception("Unknown Android package type");
            }
        }
    }
}
