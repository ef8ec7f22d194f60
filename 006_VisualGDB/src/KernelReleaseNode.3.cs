/*
 * Shows one kernel release as a leaf node with a fixed path, labelled from its KernelInfo, and
 * opens that release on activation or on command p. Opening either refreshes the object the host
 * returns for the info's a, or applies the release's version to the project. Any exception is
 * caught and handed to MessageBoxService.o, and a browse object lists the release fields.
 */
using System;

partial class KernelReleaseNode : ConfigTreeBase
{
    public KernelReleaseNode(LinuxKernelProject a, KernelInfo b) : base(a, false)
    {
        y1 = Icons.ImageIndex.VisualKernel;
        k = new FilePath("vkrnl://kernel_release_reference");
        ayw = b.ToString() ?? "(unknown kernel)";
        b1 = new KernelReleaseCommandHandler(this);

        _Project = a;
        _SpecifiedKernel = b;
    }

    void OpenRelease()
    {
        try
        {
            // An info with a takes precedence. Without it, e is required, and a missing e raises
            // an "Undefined kernel release" error that the catch below handles.
            if (_SpecifiedKernel.a != null)
            {
                var all = ExtensionHost.w.d.m(_SpecifiedKernel.a);
                if (all is IRefreshable) (all as IRefreshable).q1();
            }
            else
            {
                if (_SpecifiedKernel?.e == null) throw new Exception("Undefined kernel release");
                _Project.ApplyKernelRelease(_SpecifiedKernel.e.Version);
            }
        }
        catch (Exception ex) { MessageBoxService.o(ex); }
    }

    /// <summary>
    /// Never accepts new data, so the node stays as constructed.
    /// </summary>
    public override bool Update(object a) { return false; }

    public override bool Activate() { OpenRelease(); return true; }

    public override IBrowseable CreateBrowseObject()
    {
        return new BrowsePage(new KernelReleaseBrowseObject(this), k1, "Kernel Release");
    }

    public partial class KernelReleaseBrowseObject
    {
        public KernelReleaseBrowseObject(KernelReleaseNode item)
        {
            // The release is null when the node has no kernel or no e, so every property below
            // except PlatformIdentifier then returns null.
            _Release = item._SpecifiedKernel?.e;
        }

        public string Name { get { return Version; } }
        public string Version { get { return _Release?.Version.Version; } }
        public string Release { get { return _Release?.Version.Release; } }
        public string Distro { get { return _Release?.Distro; } }
        public string Directory { get { return _Release?.Directory; } }
        public string LocalSourceDirectory { get { return _Release?.LocalSourceDirectory; } }
        public string BuildSourceDirectory { get { return _Release?.BuildSourceDirectory; } }
        /// <summary>
        /// Formats as unpadded hex: an ELFPlatformID of 62 gives "0x3e", and a null release gives
        /// just "0x".
        /// </summary>
        public string PlatformIdentifier { get { return string.Format("0x{0:x}", _Release?.ELFPlatformID); } }
    }

    partial class KernelReleaseCommandHandler : CommandHandlerBase
    {
        public KernelReleaseCommandHandler(KernelReleaseNode a) { _Node = a; }

        public int Priority { get { return 0x1005; } }

        public void HandleCommand(CommandContext a, object b)
        {
            switch (b as CommandId2?)
            {
                case CommandId2.p: _Node.OpenRelease(); break;
            }
        }

        public bool? QueryState(object a)
        {
            switch (a as CommandId2?)
            {
                case CommandId2.p: return true;
            }

            // Commands other than p return null, so this handler does not decide their state.
            return null;
        }
    }
}
