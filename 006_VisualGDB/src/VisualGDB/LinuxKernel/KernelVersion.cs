/*
 * Holds a kernel's release and version strings and turns the release string into comparable or
 * structured version values.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace VisualGDB.LinuxKernel
{
    public struct KernelVersion
    {
        public string Release;
        public string Version;

        public override string ToString()
        {
            return string.Format("{0} [{1}]", Release, Version);
        }

        public VersionKey TryParse()
        {
            // Both the null case and a failed match give the default VersionKey, whose IsValid is
            // false.
            if (Release == null)
                return default;

            var r = new Regex("^([0-9]+)\\.([0-9]+)\\.(.*)$");
            var m = r.Match(Release);
            if (!m.Success)
                return default;

            // For "5.15.0-91-generic" this gives 5, 15 and suffix "0-91-generic".
            return new VersionKey(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), m.Groups[3].Value);

        }

        /// <summary>
        /// This is stricter than TryParse: "5.15.0" has no '-' suffix, so it yields an invalid
        /// default.
        /// </summary>
        public StructuredVersion AsStructured => StructuredVersion.Parse(Release);

        [XmlIgnore] 
        public bool IsValid => Release != null && Version != null;


    }
}
