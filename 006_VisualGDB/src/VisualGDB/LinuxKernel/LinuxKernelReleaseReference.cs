/*
 * Lightweight XML entry pointing to a stored kernel release by relative path, carrying enough
 * details to list it without loading it.
 */
using System;

namespace VisualGDB.LinuxKernel
{
    public class LinuxKernelReleaseReference
    {
        public KernelVersion Version { get; set; }
        public string RelativePath;

        /// <summary>
        /// Not serialized, so it must be set again after loading.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string FullPath { get; set; }
        public GUI.KernelReleaseWizard.LinuxDistributionInfo Distro;
        public string RelatedEmbeddedDistroID;
        public long TotalSize;

        public override string ToString()
        {
            return Version.ToString();
        }
    }

}
