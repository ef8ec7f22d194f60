/*
 * Builds the list of kernel image packages known to an apt-based host and manages them with apt.
 * QueryKernelPackages reads every package and indexes source packages by kernel version, both with
 * and without a package version. It then pairs each linux-image package with a source package at a
 * strong or weak match level and sets flags for its state. Subclasses supply environment setup,
 * name mappings, extra flags and an optional fallback source. Cleanup reuses the same query to
 * purge non-available kernels that do not match SourceKey, and ApplyPrerequisites runs fixed setup
 * commands for each requested kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZalmeZa.Commands;
using MeldeTia.Tools;
using VisualGDB.LinuxKernel.SeparateDebugInfo.Indexing;
using VisualGDB.LinuxKernel.SymbolInstallers;
using VisualTTY;

internal abstract class KernelPackageManagerBase
{
	/// <summary>
	/// Set after the first update attempt, whether it succeeded or not, so apt-get update runs at
	/// most once per instance.
	/// </summary>
	bool m_AptUpdated;
	IMatchable m_SourceKey;
	bool m_AlMightyReported;

	protected abstract void PrepareEnvironment(IBuildSettingsAccess host, bool launchAsync = true);

	/// <summary>
	/// Maps a package name to its key in mapImagesByKernelID; null leaves the package out of that
	/// map.
	/// </summary>
	protected abstract string GetSourcePackageName(string section);
	protected abstract void ApplyPackageFlags(string name, ref TraceFlags2 flags);

	protected void EnsureAptUpdated(IBuildSettingsAccess host)
	{
		if (m_AptUpdated)
			return;
		// A failed update only produces a warning passed to host.Remove, and later installs still
		// proceed.
		if (!host.CreateTask("apt-get", "update", null, true, true, null).Success)
			host.Remove("Warning: failed updating packages. Symbol installation may fail.");
		m_AptUpdated = true;
	}

	public ItemPathGroup DefaultSettings => default(ItemPathGroup);

	public IMatchable SourceKey
	{
		get => m_SourceKey;
		protected set => m_SourceKey = value;
	}

	public KernelPackage[] GetKernelPackages(IBuildSettingsAccess host, bool forInstallation)
	{
		// Runs the same query and discards the full package list.
		return QueryKernelPackages(host, forInstallation, out var allPackages);
	}

	/// <summary>
	/// e.g. linux-source-5.4.0 yields 5.4.0; names without the prefix yield null and are not
	/// indexed as sources.
	/// </summary>
	protected virtual string GetSourceNameFromPackage(string name)
	{
		if (name.StartsWith("linux-source-"))
			return name.Substring("linux-source-".Length);
		return null;
	}

        public KernelPackage[] QueryKernelPackages(IBuildSettingsAccess host, bool forInstallation, out LinuxPackageInfo[] allPackages)
        {
            PrepareEnvironment(host, true);
            if (forInstallation)
                host.SetEnabled(true);
            // A failed query throws rather than returning null.
            allPackages = new RF2LinuxPackageManager().QueryAllPackages(new PackageQueryRequest(host), true) ??
                          throw new Exception("Failed to query available Linux packages");
            // Group 1 is empty or unsigned-, and group 2 is the kernel version. e.g.
            // linux-image-unsigned-5.4.0-42-generic gives unsigned- and 5.4.0-42-generic, while
            // linux-image-generic does not match because the version part must start with digits
            // or dots and contain a dash.
            var re = new Regex(@"^linux-image-(|unsigned-)([0-9\-\.]+-[^-]+)$");

            var mapImagesByKernelID = new Dictionary<string, LinuxPackageInfo>();
            var mapPackagesByKernelID = new Dictionary<string, LinuxPackageInfo>();

            foreach (var pi in allPackages)
            {
                var id = GetSourcePackageName(pi.Name);
                if (id != null)
                    mapImagesByKernelID[id] = pi;
                var kid = GetSourceNameFromPackage(pi.Name);
                if (kid != null)
                {
                    // Each source is stored twice, under its kernel id and under id=version, e.g.
                    // 5.4.0 and 5.4.0=5.4.0-42.46; a later package with the same key replaces an
                    // earlier one.
                    mapPackagesByKernelID[kid] = pi;
                    mapPackagesByKernelID[kid + "=" + pi.Version] = pi;
                }
            }

            var lres = new List<KernelPackage>();
            foreach (var pi in allPackages)
            {
                var m = re.Match(pi.Name);
                if (!m.Success)
                    continue;
                var info = StructuredVersion.Parse(m.Groups[2].Value);
                if (!info.IsValid)
                    continue;

                SymbolPackageMatch source;

                // Lookups go from most to least specific: the numeric version with the image's
                // package version, then major.minor with that version, then either one alone as a
                // weak match with no pinned version, and finally the subclass fallback pinned to
                // the image version. A null version part is looked up as an empty string.
                if (mapPackagesByKernelID.TryGetValue(info.NumericVersion + "=" + pi.Version, out var rp))
                    source = new SymbolPackageMatch(rp.ID, rp.Version, PackageMatchLevel.Strong);
                else if (mapPackagesByKernelID.TryGetValue(info.MajorMinorVersion + "=" + pi.Version, out rp))
                    source = new SymbolPackageMatch(rp.ID, rp.Version, PackageMatchLevel.Strong);
                else if (mapPackagesByKernelID.TryGetValue(info.NumericVersion ?? "", out rp))
                    source = new SymbolPackageMatch(rp.ID, null, PackageMatchLevel.Weak);
                else if (mapPackagesByKernelID.TryGetValue(info.MajorMinorVersion ?? "", out rp))
                    source = new SymbolPackageMatch(rp.ID, null, PackageMatchLevel.Weak);
                else if (!m_AlMightyReported &&
                         GetFallbackSource(info, pi.Version) is string almighty)
                    source = new SymbolPackageMatch(almighty, pi.Version, PackageMatchLevel.Strong);
                else
                    source = null;

                var flags = TraceFlags2.None;
                // Read marks any package not in the Available state and Write marks unsigned
                // images; subclasses may add more flags.
                if (pi.State != LinuxPackageInfo.PackageState.Available)
                    flags |= TraceFlags2.Read;
                if (m.Groups[1].Length > 0)
                    flags |= TraceFlags2.Write;
                ApplyPackageFlags(pi.Name, ref flags);

                var result = new KernelPackage(info, pi.ID, pi.Version,
                    mapImagesByKernelID.GetOrDefault(pi.Name)?.ID, source, flags);

                lres.Add(result);
            }

            return lres.ToArray();
        }

        protected virtual string GetFallbackSource(StructuredVersion arch, string version)
        {
            return null;
        }

        public void InstallOrRemovePackage(IBuildSettingsAccess host, KernelPackage packageRecommendation, Mode2 mode)
		{
			// The default Mode2 value installs and any other value purges; on failure it throws
			// with a message that matches the mode.
			var keyword = mode == default(Mode2) ? "install" : "purge";
			if (!host.CreateTask("apt-get", keyword + " " + packageRecommendation.PackageID + " -y --force-yes", null, true, true, new PackageInstallOutputHandler()).Success)
			{
				if (mode == default(Mode2))
					throw new Exception("Failed to install " + packageRecommendation.PackageID);
				else
					throw new Exception("Failed to remove " + packageRecommendation.PackageID);
			}
		}


		/// <summary>
		/// Each bit in supported is handled on its own, in a fixed order; the first failing command
		/// throws and skips the rest.
		/// </summary>
		public void ApplyPrerequisites(IBuildSettingsAccess host, ModuleKinds supported)
		{
			if ((supported & ModuleKinds.Library) != 0)
			{
				if (!host.CreateTask("systemctl", "enable ssh", null, false, true, null).Success)
					throw new Exception("Failed to enable SSH service");
			}
			if ((supported & ModuleKinds.Executable) != 0)
			{
				if (!host.CreateTask("apt", "purge --auto-remove unattended-upgrades -y", null, false, true, null).Success)
					throw new Exception("Failed purge packages");
			}
			if ((supported & ModuleKinds.Driver) != 0)
				PrepareEnvironment(host, true);
			if ((supported & ModuleKinds.Kernel) != 0)
			{
				// The Kernel bit runs apt-get update (at most once per instance) before installing
				// g++ and make.
				EnsureAptUpdated(host);
				if (!host.CreateTask("apt", "install g++ make -y", null, false, true, null).Success)
					throw new Exception("Failed to install build tools");
			}
		}

        public virtual void PerformCleanup(IBuildSettingsAccess host, AccessFlags5 flags)
        {
            // Only the Read bit triggers removal; other bits do nothing here.
            if ((flags & AccessFlags5.Read) != 0)
                RemoveInvalidKernels(host);
        }

        /// <summary>
        /// Candidates are kernels with Read set that SourceKey does not match, so SourceKey must be
        /// set first. An image is purged only if its RawState has no automatic entry in its comma
        /// list. Every other non-available linux-* package whose name ends with the same version
        /// text is purged along with it, and all names go to a single apt purge.
        /// </summary>
        private void RemoveInvalidKernels(IBuildSettingsAccess host)
        {
            LinuxPackageInfo[] allPackages;
            var installedKernels = QueryKernelPackages(host, false, out allPackages);

            var kernelPackages = allPackages.ArrayWhere(p => p.State != LinuxPackageInfo.PackageState.Available);

            var packagesToRemove = new List<string>();
            foreach (var kernel in installedKernels)
            {
                if (!kernel.HasFlags(TraceFlags2.Read) || SourceKey.Matches(kernel))
                    continue;
				var image = kernelPackages.FirstOrDefault(p => p.Name == kernel.PackageID);
                if (image?.RawState != null && !image.RawState.Split(',').Contains("automatic"))
                {
                    packagesToRemove.Add(image.Name);
                    foreach (var p in kernelPackages)
                    {
                        if (p.Name.StartsWith("linux-"))
                        {
                            if (p.Name.EndsWith(kernel.PackageVersion.ToString()) && p.Name != kernel.PackageID)
                                packagesToRemove.Add(p.Name);
                        }
                    }
                }
            }
            if (packagesToRemove.Count > 0)
            {
                if (!host.CreateTask("apt", "purge -y " + string.Join(" ", packagesToRemove.ToArray()), null, false, true, null).Success)
                    throw new Exception("Failed to remove old kernels");
            }
        }

    /// <summary>
    /// Identifies one kernel by version and flavor; Equals and Matches both compare those two
    /// values, and ToString shows only the version.
    /// </summary>
    protected class KernelPackageKey : IMatchable, IEquatable<IMatchable>
    {
        StructuredVersion m_Version;
        string m_Flavor;

        public KernelPackageKey(StructuredVersion version, string flavor)
        {
            m_Version = version;
            m_Flavor = flavor;
        }

        public bool Equals(IMatchable other)
        {
            var key = other as KernelPackageKey;
            return key != null && key.m_Version == m_Version && key.m_Flavor == m_Flavor;
        }

        public bool Matches(KernelPackage package)
        {
            return package.Flavor == m_Flavor && package.PackageVersion == m_Version;
        }

        public override string ToString()
        {
            return m_Version.ToString();
        }
    }
}
