/*
 * Describes a kernel release stored in a directory and read from or written to its XML file. Paths
 * are kept relative to the release directory on disk. After loading, AttachDirectoryAndExpandPaths
 * records the directory and turns them into absolute paths in place. CloneWithRelativePaths goes
 * the other way on a copy, so the live object keeps its absolute paths while the copy is saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using MeldeTia.Tools;
using VisualGDB.LinuxKernel.Subsystems;
using ZalmeZa.Commands;

namespace VisualGDB.LinuxKernel
{
    public class KernelRelease
    {
        public const string XMLFileName = "KernelRelease.xml";
        public KernelVersion Version;
        public ushort ELFPlatformID;
        public string KernelBinary;
        public string LocalSourceDirectory;
        public string BuildSourceDirectory;
        public GUI.KernelReleaseWizard.LinuxDistributionInfo Distribution;
        public long TotalSize;
        public InTreeKernelModule[] IndexedModules;
        public RelocatableKernelInfo RelocationInfo;
        /// <summary>
        /// Not saved; it is set by AttachDirectoryAndExpandPaths, and the relative-path logic below
        /// depends on it.
        /// </summary>
        [XmlIgnore]
        public string Directory;

        [XmlIgnore]
        public JalsaVioIndex.ScanResult IntelliSenseProfile;
        public string OriginalSourceDirectory;
        public RemoteHostSettings OriginalSourceMachine;
        public string RelatedEmbeddedDistroID;
        public LinuxKernelCrossCompilationSettings CrossCompiler;
        public long KernelFileTimestamp;
        public KernelReleaseInstallationInstructions InstallationInstructions;

        /// <summary>
        /// Collects stray "Distro" elements during deserialization and copies the text of the first
        /// one into Distribution.Name. The getter returns null, so nothing extra is ever written
        /// back.
        /// </summary>
        [XmlAnyElement("Distro")]
        public XmlNode[] _Additional_Compatibility
        {
            get { return null; }
            set
            {
                if (value?.FirstOrDefault() is XmlElement e)
                    Distribution.Name = e.InnerText;
            }
        }
        /// <summary>
        /// A relative path is resolved against Directory only once Directory is known. Otherwise
        /// the stored value is returned after passing through NullIfEmpty.
        /// </summary>
        [XmlIgnore]
        public string AbsoluteOriginalSourceDirectory => (PathHelper.IsRelative(OriginalSourceDirectory) && !string.IsNullOrEmpty(Directory)) ? PathHelper.Combine(Directory, OriginalSourceDirectory) : OriginalSourceDirectory.NullIfEmpty();


        public override string ToString()
        {
            return string.Format("{0} in {1}", Version, Directory);
        }

        /// <summary>
        /// This must be called exactly once per loaded object, because it rewrites the fields in
        /// place and a second call would join the release directory again. It returns this so the
        /// call can be chained after loading.
        /// </summary>
        internal KernelRelease AttachDirectoryAndExpandPaths(IFileStore target, string releaseDirectory)
        {
            Directory = releaseDirectory;
            KernelBinary = target.JoinPath(releaseDirectory, KernelBinary);
            // An empty local source directory means the sources sit in the release directory
            // itself.
            if (string.IsNullOrEmpty(LocalSourceDirectory))
                LocalSourceDirectory = releaseDirectory;
            else
                LocalSourceDirectory = target.JoinPath(releaseDirectory, LocalSourceDirectory);
            // A prefix without '/' is kept unchanged. Only prefixes that look like paths are
            // joined with the directory.
            if (CrossCompiler?.Prefix != null && CrossCompiler.Prefix.Contains("/"))
                CrossCompiler.Prefix = target.JoinPath(releaseDirectory, CrossCompiler.Prefix);
            return this;
        }

        internal KernelRelease CloneWithRelativePaths(IFileStore cacheTarget, string releaseDirectory)
        {
            // An explicit directory wins, and Directory is the fallback. With neither, relative
            // paths cannot be computed, so the method throws.
            if (releaseDirectory == null)
                releaseDirectory = Directory;
            if (releaseDirectory == null)
                throw new Exception("Kernel release path is unknown");
            // The clone is shallow, so CrossCompiler is copied before its Prefix is changed
            // to keep the original untouched.
            var result = (KernelRelease)MemberwiseClone();
            // Other reference fields such as IndexedModules stay shared with the original after
            // the shallow clone. Only the fields reassigned here differ.
            result.LocalSourceDirectory = cacheTarget.GetRelativePath(releaseDirectory, result.LocalSourceDirectory);
            result.KernelBinary = cacheTarget.GetRelativePath(releaseDirectory, result.KernelBinary);
            if (CrossCompiler?.Prefix?.Contains("/") == true)
            {
                result.CrossCompiler = CloneViaXml(CrossCompiler);
                // The original's prefix is read, which gives the same value as the freshly cloned
                // one.
                result.CrossCompiler.Prefix = cacheTarget.GetRelativePath(releaseDirectory, CrossCompiler.Prefix);
            }
            return result;
        }

        /// <summary>
        /// Makes a deep copy through a round trip with XmlSerializer. Members the serializer skips,
        /// such as [XmlIgnore] or non-public ones, come back at their default values.
        /// </summary>
        private static T CloneViaXml<T>(T obj)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, obj);
                using (var reader = new StringReader(writer.ToString()))
                    return (T)serializer.Deserialize(reader);
            }
        }

    }
}
