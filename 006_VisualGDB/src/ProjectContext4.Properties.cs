partial class ProjectContext4 : ProjectInfo2 {
    /// <summary>
    /// Returns PathResolver itself when it is an AndroidExtension, otherwise asks it through
    /// IPropertyPageProvider, and gives null when it is neither.
    /// </summary>
    public AndroidExtension BuildSettings { get { if(PathResolver is AndroidExtension settings) return settings; if(PathResolver is IPropertyPageProvider provider) return provider.GetAndroidExtension(); return null; } }
    /// <summary>
    /// Any exception while reading the saved file name or stripping its extension yields null
    /// instead of propagating.
    /// </summary>
    public string ProjectName { get { try { string fileName=this.ProjectSettings2.SavedFileName; return System.IO.Path.GetFileNameWithoutExtension(fileName); } catch {return null; } } }
    public bool HasOverride { get { return this.HostShortcuts.IsBusy; } }
    /// <summary>
    /// Resolves once and caches the result, even a null one; if ResolveUnitTestInfo throws, the
    /// flag stays false and the next access tries again.
    /// </summary>
    public TestFrameworkInfo Toolchain { get { if(!this.isInitialized) {Context=this.ResolveUnitTestInfo(null, null); this.isInitialized=true; } return Context; } }
    public bool IsEmbeddedTarget { get { return this.PathResolver is EmbeddedTarget; } }
    public bool IsLocalBuild { get { return this.HostShortcuts.IsDisposed; } }
    protected string LastBuildStatusPath { get { return System.IO.Path.Combine(this.ProjectDirectory, "LastBuildSucceeded.txt"); } }
    /// <summary>
    /// Build success is signalled only by the marker file existing; any failure while building or
    /// checking the path reports false.
    /// </summary>
    public bool HasLastBuildSucceeded { get { try { return System.IO.File.Exists(LastBuildStatusPath); } catch { return false; } } }
    public string GdbPath { get { return this.CommandTransformer.h_2(this.Toolchain2?.ComputedToolchain?.GDB); } }
    public bool IsEmbeddedProject2 { get { return this.IsVisualGdbProject && this.ProjectSettings2.Project is VisualGDB.Backend.Subsystems.Project.EmbeddedProjectSubsystemSettings; } }
    /// <summary>
    /// Three outcomes: null when there is no project path, otherwise whether the expanded path
    /// exists on the host.
    /// </summary>
    public bool? EvaluateOptionalFlag() { string path=this.HostShortcuts.ProjectPath; if(path==null) return null; path=this.CommandTransformer.h_2(path); return this.DefaultHostContext.PathExists(path); }

    public string GetExpandedPath() { return this.CommandTransformer.h_2(this.extras.ExtraInfo); }
    
    /// <summary>
    /// Succeeds only when $(ToolchainDir) expands fully and the BSP toolchain defines a relative
    /// sysroot; exceptions are logged and give false.
    /// </summary>
    public bool TryGetSysrootPath(out string sysrootPath) {
        sysrootPath=null;
        
        try {
            string toolchainDir=this.CommandTransformer.h_2("$(ToolchainDir)");
            
            if(!string.IsNullOrEmpty(toolchainDir)) {
                // A leftover "$(" means the macro was not expanded, so any combined path would be
                // meaningless.
                if(toolchainDir!=null && toolchainDir.Contains("$(")) return false;
                if(this.Toolchain2?.BSPToolchain?.Toolchain?.RelativeSysrootPath!=null) {
                    // For example, toolchain dir "C:\tc" with relative sysroot "sysroot" gives
                    // "C:\tc\sysroot".
                    sysrootPath=System.IO.Path.Combine(toolchainDir, this.Toolchain2.BSPToolchain.Toolchain.RelativeSysrootPath);
                    return true;
                }
            }
        }
        catch(System.Exception ex) {Logger.BuildMessageLog.LogException(ex, "failed to determine toolchain sysroot path for "+this.ProjectSettings2?.SavedFileName); }
        return false;
    }
}
