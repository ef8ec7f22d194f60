/*
 * Describes a package catalog that XmlSerializer reads and writes: an array of polymorphic package
 * summaries plus an optional warning string. FindProgramPackage picks one entry by concrete type,
 * ID and optional version. Each summary can turn itself into a PackageDownloader.DownloadEntry
 * through ToInstallationJob, and each subtype chooses its own target directory. The base version
 * returns null, while the auxiliary and product-update summaries throw on the generic call.
 * ExistingInstallation is not stored in the XML, stays null unless other code assigns it, and
 * drives IsSideBySideInstallation.
 */
using BSPEngine;
using System.Linq;
using BSPEngine.AdvancedPackages;
using System.IO;
using System.Xml.Serialization;

namespace VisualGDB.Backend
{
	public class DownloadablePackageCatalog
	{
		/// <summary>
		/// Stays null when the XML has no Packages element, which FindProgramPackage allows for
		/// through its null-conditional call.
		/// </summary>
		public PackageSummary[] Packages;

		public string UnsupportedVersionWarning;

		/// <summary>
		/// The package of the given kind with this ID and (when given) version; null when the
		/// catalog has none.
		/// </summary>
		public T FindProgramPackage<T>(string id, string version) where T : PackageSummary
		{
			// A null version matches any version, and the first match in array order wins. For
			// example, with entries (x, 1.0) and (x, 2.0), FindProgramPackage("x", null) returns
			// the 1.0 entry. A null Packages array also yields null.
			return Packages?.OfType<T>().FirstOrDefault(p => p.PackageID == id && (version == null || p.PackageVersion == version));
		}

        /// <summary>
        /// XmlSerializer can only handle a derived type through a PackageSummary reference if that
        /// type is listed here. The abstract KernelPackageSummary is not listed, but its two
        /// concrete subtypes are.
        /// </summary>
        [XmlInclude(typeof(ToolchainSummary))]
        [XmlInclude(typeof(BSPSummary))]
        [XmlInclude(typeof(EDPSummary))]
        [XmlInclude(typeof(EFPSummary))]
        [XmlInclude(typeof(TFPSummary))]
        [XmlInclude(typeof(AuxiliaryToolPackageSummary))]
        [XmlInclude(typeof(ProductUpdateSummary))]
        [XmlInclude(typeof(BSPSourceSummary))]

        [XmlInclude(typeof(VMImageSummary))]
        [XmlInclude(typeof(EmbeddedKernelSummary))]

        public abstract class PackageSummary : DownloadablePackage
		{
            /// <summary>
            /// Not serialized, so it stays null after a load until something sets it.
            /// </summary>
            [XmlIgnore]
			public ExistingInstallationInfo ExistingInstallation;
			public bool IsOldVersion;
		    [XmlIgnore] public abstract string UserFriendlyType { get; }
		    /// <summary>
		    /// True only when an existing installation has a MultiVersionDirectory and its version
		    /// differs from this package's version. Existing 1.0 against package 2.0 gives true;
		    /// 2.0 against 2.0 gives false; no MultiVersionDirectory gives false.
		    /// </summary>
		    public bool IsSideBySideInstallation
		    {
		        get
		        {
		            if (ExistingInstallation?.MultiVersionDirectory != null)
		                return ExistingInstallation?.ExistingVersion != PackageVersion;
		            return false;
		        }
		    }
		    /// <summary>
		    /// Toolchain, BSP source, VM image and embedded kernel summaries inherit this null
		    /// result. Callers must handle null as well as the exceptions thrown by some overrides.
		    /// </summary>
		    internal virtual PackageDownloader.DownloadEntry ToInstallationJob(BspPriorityComparer bspMgr = null)
		    {
		        return null;
		    }
		}

		public class ExistingInstallationInfo
		{
			public string Directory;
		    public string MultiVersionDirectory;
		    public string ExistingVersion;
			/// <summary>
			/// This is the only constructor. MultiVersionDirectory and ExistingVersion are assigned
			/// separately afterwards.
			/// </summary>
			public ExistingInstallationInfo(string directory)
			{
				Directory = directory;
			}
		}

		/// <summary>
		/// The XmlType name is the type name the serializer writes and expects for this subclass in
		/// the catalog XML.
		/// </summary>
		[XmlType("com.dravidor.package.toolchain")]
		public class ToolchainSummary : PackageSummary
		{
		    public int SmartInstallVersion;
			public string BinutilsVersion;
			public string GCCVersion;
			public string GDBVersion;
			public string LIBCVersion;
			public string Comments;
			public ToolchainType Type;
			public string UserFriendlyTarget, Target;

            public override string UserFriendlyType => "Toolchain";
		}

		[XmlType("com.dravidor.package.bspsource")]
		public class BSPSourceSummary : PackageSummary
		{
			public string TutorialURL;
			public string GNUTargetID;

            public override string UserFriendlyType => "External BSP Source";
            public MCU[] MCUs;

            /// <summary>
            /// A get-only property, so XmlSerializer does not write it; its value always mirrors
            /// PackageDescription.
            /// </summary>
            public string ImporterName => PackageDescription;
		}

		[XmlType("com.dravidor.package.bsp")]
		public class BSPSummary : PackageSummary
		{
			public string Target;
			public string BuildEngineID;
		    public MCU[] MCUs;

			public override string UserFriendlyType => "BSP";

		    /// <summary>
		    /// The target directory comes from the BSP manager's install-path logic. The given
		    /// bspMgr is used when supplied, otherwise HostHelpers.BspManager.
		    /// </summary>
		    internal override PackageDownloader.DownloadEntry ToInstallationJob(BspPriorityComparer bspMgr = null)
		    {
		        var job = new PackageDownloader.DownloadEntry
		        {
		            DownloadURLs = BuildURLList(),
		            FriendlyName = PackageDescription,
		            BestEffortContentCheck = true,
		            ExpectedSize = PackageSize,
		            ExpectedHash = PackageHash,
		            TargetDirectory = (bspMgr ?? HostHelpers.BspManager).GetDownloadablePackageInstallPath(this, false),
		            OriginalPackage = this,
		        };
		        return job;
		    }
        }

        [XmlType("com.dravidor.package.edp")]
		public class EDPSummary : PackageSummary
        {
		    public string GNUTargetRegex, BSPFilter, NegativeBSPFilter;
			public DebugMethodSummary[] Methods;
			public override string UserFriendlyType => "EDP";

		    internal override PackageDownloader.DownloadEntry ToInstallationJob(BspPriorityComparer bspMgr = null)
		    {
				var job = new PackageDownloader.DownloadEntry
				{
					DownloadURLs = BuildURLList(),
					FriendlyName = PackageDescription,
					BestEffortContentCheck = true,
					ExpectedSize = PackageSize,
					ExpectedHash = PackageHash,
					TargetDirectory = string.Format("{0}\\EmbeddedDebugPackages\\{1}", (bspMgr ?? HostHelpers.BspManager).BaseDirectory, PackageID),
					OriginalPackage = this,
				};
				return job;
			}
		}

        [XmlType("com.dravidor.package.tfp")]
        public class TFPSummary : PackageSummary
        {
            public override string UserFriendlyType => "TFP";

            /// <summary>
            /// Ignores bspMgr and installs under HostHelpers.TestFrameworksRoot\PackageID.
            /// </summary>
            internal override PackageDownloader.DownloadEntry ToInstallationJob(BspPriorityComparer bspMgr = null)
            {
                var job = new PackageDownloader.DownloadEntry
                {
                    DownloadURLs = BuildURLList(),
                    FriendlyName = PackageDescription,
                    BestEffortContentCheck = true,
                    ExpectedSize = PackageSize,
                    ExpectedHash = PackageHash,
                    TargetDirectory = HostHelpers.TestFrameworksRoot + "\\" + PackageID,
                    OriginalPackage = this,
                };
                return job;
            }
        }

        [XmlType("com.dravidor.package.efp")]
		public class EFPSummary : PackageSummary
		{
			public string GNUTargetRegex;
			public EmbeddedFramework[] Frameworks;

			public override string UserFriendlyType => "EFP";

            internal override PackageDownloader.DownloadEntry ToInstallationJob(BspPriorityComparer bspMgr = null)
            {
                var job = new PackageDownloader.DownloadEntry
                {
                    DownloadURLs = BuildURLList(),
                    FriendlyName = PackageDescription,
                    BestEffortContentCheck = true,
                    ExpectedSize = PackageSize,
                    ExpectedHash = PackageHash,
                    TargetDirectory = string.Format("{0}\\EmbeddedEFPs\\{1}", (bspMgr ?? HostHelpers.BspManager).BaseDirectory, InstallSubdirectory),
                    OriginalPackage = this,
                };
                return job;
            }
        }

		[XmlType("com.dravidor.package.tool")]
		public class AuxiliaryToolPackageSummary : PackageSummary
		{
		    /// <summary>
		    /// Parameterless constructor required for XmlSerializer to create instances.
		    /// </summary>
		    public AuxiliaryToolPackageSummary() { }
            /// <summary>
            /// Copies only ID, version and name. URLs, size and hash keep their defaults. Throws if
            /// the summary is not of Auxiliary type.
            /// </summary>
            public AuxiliaryToolPackageSummary(AdvancedPackageSummary summary)
            {
                if (summary.Type != AdvancedPackageType.Auxiliary)
                    throw new System.Exception("Not an auxiliary package: " + summary.ID);
                PackageID = summary.ID;
                PackageVersion = summary.Version;
                PackageDescription = summary.Name;
            }
            public override string UserFriendlyType => "Auxiliary Tool";

		    /// <summary>
		    /// Callers must use the overload that takes an explicit target directory.
		    /// </summary>
		    internal override PackageDownloader.DownloadEntry ToInstallationJob(BspPriorityComparer bspMgr = null) => throw new System.NotSupportedException("Auxiliary packages cannot be installed via the generic interface");

            /// <summary>
            /// Unlike the other jobs, this one leaves BestEffortContentCheck unset. A null
            /// targetDir is passed through and also sets PackageType to DownloadKind.None.
            /// </summary>
            internal PackageDownloader.DownloadEntry ToInstallationJob(string targetDir)
            {
                var job = new PackageDownloader.DownloadEntry
                {
                    DownloadURLs = BuildURLList(),
                    FriendlyName = PackageDescription,
                    ExpectedSize = PackageSize,
                    ExpectedHash = PackageHash,
                    TargetDirectory = targetDir,
                    OriginalPackage = this,
                };
                if (targetDir == null)
                    job.PackageType = PackageDownloader.DownloadKind.None;
                return job;
            }

            /// <summary>
            /// Writes package.xml into installationDir, holding the ID, version and description of
            /// this summary.
            /// </summary>
            public void CreateSummaryFile(string installationDir)
            {
                var summary = new InstalledAuxiliaryPackageSummary { PackageID = PackageID, PackageVersion = PackageVersion, PackageDescription = PackageDescription };
                XmlTools.SaveObject(summary, Path.Combine(installationDir, "package.xml"));
            }
        }

        [XmlType("com.dravidor.package.productupdate")]
        public class ProductUpdateSummary : PackageSummary
        {
            public override string UserFriendlyType => "Product Update";
            internal override PackageDownloader.DownloadEntry ToInstallationJob(BspPriorityComparer bspMgr = null) => throw new System.NotSupportedException("Product updates cannot be installed via the generic interface");
        }

		/// <summary>
		/// Holds kernel and distro metadata shared by the VM image and embedded kernel summaries.
		/// Both inherit the null ToInstallationJob result.
		/// </summary>
		public abstract class KernelPackageSummary : PackageSummary
		{
			public string KernelRelease;

			public string KernelVersion;

			public string DistroName;
			public string DistroVersion;

			public long UnpackedSize;

			public System.DateTime BuildTimestamp;
		}

		[XmlType("com.dravidor.package.vm")]
		public class VMImageSummary : KernelPackageSummary
		{
			public long ModuleDownloadSize;
			public long UnpackedVMImageSize;
			public string ModulePackURL;
			public string DefaultVMName;
			public string InitialUserName;
			public string InitialUserPassword;

			public override string UserFriendlyType => "VM Image";
		}

		[XmlType("com.dravidor.package.embeddedkernel")]
		public class EmbeddedKernelSummary : KernelPackageSummary
		{
			public string EmbeddedDistroID;
			public string SDCardImage;

			public override string UserFriendlyType => "Embedded Kernel";
		}
	}
}
