/*
 * Adapts Visual C++ project-model objects (configurations, files and filters) to the GalleRio
 * interfaces. VcConfigurationWrapper holds one VCConfiguration and forwards names, directories,
 * macro evaluation and rule properties to it. It can retype that configuration and return an
 * NMakeConfiguration or MSBuildConfiguration wrapper over the same object. Through reflection it
 * can also run design-time MSBuild targets behind a progress dialog and subscribe to property
 * changes. VcProjectFolder and VcProjectFile walk the filter tree and reach per-configuration file
 * settings by matching configuration names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.VCProjectEngine;
using GalleRio;

using Microsoft.Build.Execution;
using Microsoft.VisualStudio.ProjectSystem.Build;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using System.Threading.Tasks;
using System.Threading;

/// <summary>
/// Base wrapper that every configuration call goes through; the derived make and MSBuild wrappers
/// add tool-specific settings on top of the same VCConfiguration.
/// </summary>
class VcConfigurationWrapper: IVCConfiguration
{
    protected VcConfigurationWrapper(VCConfiguration cfg)
    {
        vcConfig = cfg;
    }

    /// <summary>
    /// The wrapped configuration; it is nulled by Remove, so every other member depends on Remove
    /// not having been called.
    /// </summary>
    VCConfiguration vcConfig;
    /// <summary>
    /// Removes the configuration from its owning project, then drops the reference, so this wrapper
    /// must not be used afterwards.
    /// </summary>
    public void Remove()
    {
        ((VCProject)vcConfig.project).RemoveConfiguration(vcConfig);
        vcConfig = null;
    }

    #region IVCConfiguration Members

    /// <summary>
    /// Configuration name without the platform part; a null value is stored as an empty string.
    /// </summary>
    public string Name
    {
        get
        {
            return vcConfig.ConfigurationName;
        }
        set
        {
            if (value == null) value = "";
            vcConfig.ConfigurationName = value;
        }

    }

    /// <summary>
    /// Full name as the project model reports it, with the platform part (for example
    /// "Debug|Win32"); null is stored as empty.
    /// </summary>
    public string NameIncludingPlatform
    {
        get
        {
            return vcConfig.Name;
        }
        set
        {
            if (value == null) value = "";
            vcConfig.Name = value;
        }
    }

    /// <summary>
    /// A configuration counts as makefile-based exactly when its type is typeUnknown, the value
    /// ConvertToMakefileConfiguration writes.
    /// </summary>
    public bool IsMakefileConfiguration
    {
        get { return vcConfig.ConfigurationType == ConfigurationTypes.typeUnknown; }
    }
    public string OutputDirectoryName
    {
        get
        {
            return vcConfig.OutputDirectory;
        }
        set
        {
            vcConfig.OutputDirectory = value;
        }
    }

    /// <summary>
    /// Changes the configuration type in the project itself, then returns a new make wrapper over
    /// the same VCConfiguration; this wrapper stays valid and sees the new type too.
    /// </summary>
    public virtual IMakeConfiguration ConvertToMakefileConfiguration()
    {
        vcConfig.ConfigurationType = ConfigurationTypes.typeUnknown;
        return new NMakeConfiguration(vcConfig);
    }

    /// <summary>
    /// Sets the type to typeApplication so IsMakefileConfiguration turns false, and returns a new
    /// MSBuild wrapper over the same configuration.
    /// </summary>
    public virtual IMSBuildConfiguration ConvertToMSBuildConfiguration()
    {
        vcConfig.ConfigurationType = ConfigurationTypes.typeApplication;
        return new MSBuildConfiguration(vcConfig);
    }

    /// <summary>
    /// Clears the include, reference and library directories on the configuration's VCPlatform
    /// object, not on the configuration itself.
    /// </summary>
    public void DisableDefaultIncludeDirs()
    {
        VCPlatform pl = (VCPlatform)vcConfig.Platform;
        pl.IncludeDirectories = ""; pl.ReferenceDirectories = ""; pl.LibraryDirectories = "";
    }

    public string PlatformName
    {
        get { return ((VCPlatform)vcConfig.Platform).Name; }
    }

    public string ExpandMacros(string sz)
    {
        return vcConfig.Evaluate(sz);
    }

    /// <summary>
    /// Looks up the rule named by sz and reads property sz2 from it, evaluated (macros expanded)
    /// when ev is true, else as written in the project; an unknown or non-storage rule throws
    /// ArgumentException.
    /// </summary>
    public string GetCustomPropertyValue(string sz, string sz2, bool ev)
    {
        IVCRulePropertyStorage rule = vcConfig.Rules.Item(sz) as IVCRulePropertyStorage;
        if (rule == null)
            throw new ArgumentException("Invalid ruleset name: " + sz);

        if (!ev)
            return rule.GetUnevaluatedPropertyValue(sz2);
        else
            return rule.GetEvaluatedPropertyValue(sz2);
    }
    /// <summary>
    /// Writes property sz2 of rule sz to v; the rule lookup and its ArgumentException match
    /// GetCustomPropertyValue.
    /// </summary>
    public void SetCustomPropertyValue(string sz, string sz2, string v)
    {
        IVCRulePropertyStorage rule = vcConfig.Rules.Item(sz) as IVCRulePropertyStorage;
        if (rule == null)
            throw new ArgumentException("Invalid ruleset name: " + sz);

        rule.SetPropertyValue(sz2, v);
    }

    /// <summary>
    /// Exposes an IBuildResult's MSBuild results per target through the GalleRio result interfaces.
    /// </summary>
    private class BuildResultWrapper : IMSBuildResultWrapper
    {
        IBuildResult r;
        public BuildResultWrapper(IBuildResult r)
        {
            this.r = r;
        }

        /// <summary>
        /// Indexes ResultsByTarget directly, so a target that was not part of the build throws
        /// KeyNotFoundException instead of returning null.
        /// </summary>
        public IMSBuildTargetOutput GetTargetOutput(string target)
        {
            return new TargetOutput(r.MSBuildResult.ResultsByTarget[target]);
        }

        private class TargetItem : IMSBuildTargetItem
        {
            Microsoft.Build.Framework.ITaskItem itm;
            public TargetItem(Microsoft.Build.Framework.ITaskItem itm)
            {
                this.itm = itm;
            }

            #region IMSBuildTargetItem Members

            public string RelativePath
            {
                get { return itm.ItemSpec; }
            }

            public string GetMetadata(string name)
            {
                return itm.GetMetadata(name);
            }

            #endregion
        }
        private class TargetOutput : IMSBuildTargetOutput
        {
            Microsoft.Build.Execution.TargetResult tr;
            public TargetOutput(Microsoft.Build.Execution.TargetResult tr)
            {
                this.tr = tr;
            }

            #region IMSBuildTargetOutput Members

            /// <summary>
            /// Lazily wraps each task item, so each enumeration creates fresh TargetItem objects.
            /// </summary>
            public IEnumerable<IMSBuildTargetItem> Items
            {
                get { return tr.Items.Select(itm => new TargetItem(itm)); }
            }

            #endregion
        }
    }

    #region IVCConfiguration members for IMSBuildTargetOutput
    /// <summary>
    /// Starts from the design-time build properties and adds a new GUID under the session property,
    /// so two calls never share the same property set.
    /// </summary>
    public async Task<IBuildResult> RunBuildAsync(string[] targetsToBuild, IBuildProject br, CancellationToken cancel)
    {
        var properties = await br.GetDesignTimeBuildPropertiesAsync();

        //generate unique session ID
        properties = properties.Add("DravidorSessionID", Guid.NewGuid().ToString());
        // Passes the target list, the cancellation token and the extended properties on to the
        // project's BuildAsync.
        return await br.BuildAsync(targetsToBuild, cancel, true, properties, null, (BuildRequestPriority)20, null, null);
    }

    /// <summary>
    /// Synchronously runs the given targets: the project is read through a non-public BuildProject
    /// property, the build starts asynchronously, and a modal progress dialog holding the token
    /// source stays open meanwhile.
    /// </summary>
    public IMSBuildResultWrapper BuildDesignTimeTargets(params string[] targetsToBuild)
    {
        //keep unofficial API as long as there's no supported one
        object prj = vcConfig.GetType().GetProperty("BuildProject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(vcConfig, new object[0]);
        var br = prj as IBuildProject;
        CancellationTokenSource cts = new CancellationTokenSource();
        var task = RunBuildAsync(targetsToBuild, br, cts.Token);
        var dlg = new ProgressDialog(task, "Querying IntelliSense settings...", cts);
        dlg.ShowDialog();
        // Closing the dialog, or returning before the task has completed, both turn into
        // OperationCanceledException, so Result below is read only from a completed task.
        if (dlg.IsClosing)
            throw new OperationCanceledException();
        if (!task.IsCompleted)
            throw new OperationCanceledException();
        // Task.Result rethrows a failed build as AggregateException.
        return new BuildResultWrapper(task.Result);
    }
    #endregion
    #region IVCConfiguration members for IMSBuildConfiguration
    /// <summary>
    /// Reflects on the non-public ProjectPropertiesProvider and forwards its ProjectPropertyChanged
    /// events to changedHandler; any exception on the way gives false and nothing is subscribed.
    /// </summary>
    public bool TryRegisterPropertyChangeHandler(EventHandler changedHandler)
    {
        try
        {
            System.Reflection.PropertyInfo pi = vcConfig.GetType().GetProperty("ProjectPropertiesProvider", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            IProjectPropertiesProvider prjProps = (IProjectPropertiesProvider)pi.GetValue(vcConfig, new object[0]);
            prjProps.ProjectPropertyChanged += async (s,a)=>changedHandler(s, a); 
            return true;
        }
        catch
        {
            return false;
        }
    }
    #endregion
    #endregion
}

/// <summary>
/// Makefile wrapper whose settings map onto the configuration's VCNMakeTool.
/// </summary>
class NMakeConfiguration : VcConfigurationWrapper, IMakeConfiguration
{
    public NMakeConfiguration(VCConfiguration cfg)
        : base(cfg)
    {
        // The cast keeps a null result, so nmake is null when the configuration has no NMake tool;
        // IncludePaths is the only getter that allows this.
        nmake = (VCNMakeTool)((IVCCollection)cfg.Tools).Item("VCNMakeTool");
    }
    /// <summary>
    /// Builds the wrapper and then copies six settings from config2; ForcedIncludes is not among
    /// them, and a null config2 copies nothing.
    /// </summary>
    public NMakeConfiguration(VCConfiguration cfg, IMakeConfiguration config2) : this(cfg)
    {
        if (config2 != null)
        {
            this.BuildCommand = config2.BuildCommand;
            this.RebuildCommandLine = config2.RebuildCommandLine;
            this.CleanCommand = config2.CleanCommand;
            this.MainExecutable = config2.MainExecutable;
            this.IncludePaths = config2.IncludePaths;
            this.PreprocessorDefinitions = config2.PreprocessorDefinitions;
        }
    }

    /// <summary>
    /// Already a makefile wrapper, so the configuration type is left unchanged and no new wrapper
    /// is made.
    /// </summary>
    public override IMakeConfiguration ConvertToMakefileConfiguration()
    {
        return this;
    }

    VCNMakeTool nmake;
    #region IMakeConfiguration Members

    public string BuildCommand
    {
        get
        {
            return nmake.BuildCommandLine;
        }
        set
        {
            // Raises a descriptive exception when the configuration has no NMake tool.
            if (nmake == null) throw new NullReferenceException("NMake tool not available for current configuration");
            if (value == null) value = "";
            nmake.BuildCommandLine = value;
        }
    }

    public string CleanCommand
    {
        get
        {
            return nmake.CleanCommandLine;
        }
        set
        {
            if (value == null) value = "";
            nmake.CleanCommandLine = value;
        }
    }

    public string MainExecutable
    {
        get
        {
            return nmake.Output;
        }
        set
        {
            if (value == null) value = "";
            nmake.Output = value;
        }
    }

    public string RebuildCommandLine
    {
        get
        {
            return nmake.ReBuildCommandLine;
        }
        set
        {
            if (value == null) value = "";
            nmake.ReBuildCommandLine = value;
        }
    }

    /// <summary>
    /// Returns an empty string when there is no NMake tool; the setter, like the other setters,
    /// stores null as empty.
    /// </summary>
    public string IncludePaths {get
    {
        if(nmake!=null) return nmake.IncludeSearchPath;
        return "";
    }
    set
    {
        if (value == null) value = "";
        nmake.IncludeSearchPath = value;
    }
    }

    public string ForcedIncludes
    {
        get
        {
            return nmake.ForcedIncludes;
        }
        set
        {
            if (value == null) value = "";
            nmake.ForcedIncludes = value;
        }
    }

    public string PreprocessorDefinitions
    {
        get
        {
            return nmake.PreprocessorDefinitions;
        }
        set
        {
            if (value == null) value = "";
            nmake.PreprocessorDefinitions = value;
        }
    }
    #endregion
}

/// <summary>
/// MSBuild wrapper that maps settings onto the compiler and linker tools and the debug settings,
/// which are all fetched once when the wrapper is built.
/// </summary>
class MSBuildConfiguration : VcConfigurationWrapper, IMSBuildConfiguration
{
    public MSBuildConfiguration(VCConfiguration cfg)
        : base(cfg)
    {
        compiler = (VCCLCompilerTool)((IVCCollection)cfg.Tools).Item("VCCLCompilerTool");
        linker = (VCLinkerTool)((IVCCollection)cfg.Tools).Item("VCLinkerTool");
        debug = (VCDebugSettings)cfg.DebugSettings;
    }

    /// <summary>
    /// Already an MSBuild wrapper, so it returns itself without retyping.
    /// </summary>
    public override IMSBuildConfiguration ConvertToMSBuildConfiguration()
    {
        return this;
    }

    VCCLCompilerTool compiler; VCLinkerTool linker; VCDebugSettings debug;
    #region IMSBuildConfiguration Members

    public string IncludeDirectories
    {
        get
        {
            return compiler.AdditionalIncludeDirectories;
        }
        set
        {
            compiler.AdditionalIncludeDirectories = value;
        }
    }

    public string PreprocessorMacros
    {
        get
        {
            //not AdditionalPreprocessorDefinition - it is additional to inherited ones while this one overwrites the values
            return compiler.PreprocessorDefinitions;
        }
        set
        {
            compiler.PreprocessorDefinitions = value;
        }
    }

    public string AdditionalDependencies
    {
        get
        {
            return linker.AdditionalDependencies;
        }
        set
        {
            linker.AdditionalDependencies = value;
        }
    }

    public string AdditionalLibraryDirectories
    {
        get
        {
            return linker.AdditionalLibraryDirectories;
        }
        set
        {
            linker.AdditionalLibraryDirectories = value;
        }
    }

    /// <summary>
    /// Linker debug info is always turned on; with forDebug true the compiler gets Edit and
    /// Continue debug info and no optimization, with false it gets plain debug info and full
    /// optimization.
    /// </summary>
    public void SetBasicSettings(bool forDebug)
    {
        linker.GenerateDebugInformation = true;
        compiler.DebugInformationFormat = forDebug ? debugOption.debugEditAndContinue : debugOption.debugEnabled;
        compiler.Optimization = forDebug ? optimizeOption.optimizeDisabled : optimizeOption.optimizeFull;
    }

    public string DebugDirectory
    {
        get
        {
            return debug.WorkingDirectory;
        }
        set
        {
            debug.WorkingDirectory = value;
        }
    }
    #endregion

}

/// <summary>
/// Wraps one project file; configuration-specific queries scan its file configurations for an exact
/// name match.
/// </summary>
class VcProjectFile : GalleRio.IProjectFile
{
    VCFile file;
    public VcProjectFile(VCFile file) { this.file = file; }

    #region IProjectFile Members

    public string FullPath
    {
        get { return file.FullPath; }
    }

    /// <summary>
    /// The file-configuration collection is indexed from 1 to Count inclusive; every entry whose
    /// name equals configName is set, and an unmatched name changes nothing.
    /// </summary>
    public void ExcludeFromBuild(string configName, bool exclude)
    {
        IVCCollection cols = (IVCCollection)file.FileConfigurations;
        for (int i = 1; i <= cols.Count; i++)
        {
            VCFileConfiguration cfg = (VCFileConfiguration)cols.Item(i);
            if (cfg.Name == configName)
                cfg.ExcludedFromBuild = exclude;
        }
    }

    /// <summary>
    /// Evaluates the macro in the first file configuration matching configName; returns null when
    /// none matches.
    /// </summary>
    public string ExpandMacros(string configName, string macro)
    {
        IVCCollection cols = (IVCCollection)file.FileConfigurations;
        for (int i = 1; i <= cols.Count; i++)
        {
            VCFileConfiguration cfg = (VCFileConfiguration)cols.Item(i);
            if (cfg.Name == configName)
                return cfg.Evaluate(macro);
        }
        return null;
    }

    #region IProjectFile Members

    public void ReplaceRelativePath(string path)
    {
        file.RelativePath = path;
    }

    #endregion

    /// <summary>
    /// Returns false, the same as "included", when no file configuration has that name.
    /// </summary>
    public bool IsExcludedFromBuild(string configurationName)
    {
        IVCCollection cols = (IVCCollection)file.FileConfigurations;
        for (int i = 1; i <= cols.Count; i++)
        {
            VCFileConfiguration cfg = (VCFileConfiguration)cols.Item(i);
            if (cfg.Name == configurationName)
                return cfg.ExcludedFromBuild;
        }
        return false;
    }

    #endregion

    #region IProjectFile Members


    public string ItemType
    {
        get
        {
            return file.ItemType;
        }
        set
        {
            file.ItemType = value;
        }
    }

    /// <summary>
    /// Reads the evaluated property from the matching configuration's tool; a tool without rule
    /// storage throws, and an unmatched name gives null.
    /// </summary>
    public string GetCustomPropertyValue(string configurationName, string prop)
    {
        IVCCollection cols = (IVCCollection)file.FileConfigurations;
        for (int i = 1; i <= cols.Count; i++)
        {
            VCFileConfiguration cfg = (VCFileConfiguration)cols.Item(i);
            if (cfg.Name == configurationName)
            {
                IVCRulePropertyStorage ruleProps = cfg.Tool as IVCRulePropertyStorage;
                if (ruleProps == null)
                    throw new InvalidOperationException("The file item does not contain any custom properties");
                return ruleProps.GetEvaluatedPropertyValue(prop);
            }
        }
        return null;
    }

    #endregion
}

/// <summary>
/// Wraps a project filter as a folder; its children are wrapped again on each property read.
/// </summary>
class VcProjectFolder : GalleRio.IProjectFolder
{
    VCFilter filter;
    readonly bool root;
    public VcProjectFolder(VCFilter filter, bool root = false)
    {
        // A null filter is refused at construction, so the members below can rely on filter.
        if (filter == null) throw new ArgumentException("Trying to wrap a non-existing folder");
        this.filter = filter;
        this.root = root;
    }
    #region IProjectFolder Members

    /// <summary>
    /// Each child filter is wrapped with root left false; a null Filters collection yields an empty
    /// array.
    /// </summary>
    public IProjectFolder[] Subfolders
    {
        get 
        {
            List<IProjectFolder> fldrs = new List<IProjectFolder>();
            if (filter.Filters != null)
            {
                foreach (VCFilter flt in (IVCCollection)filter.Filters)
                    fldrs.Add(new VcProjectFolder(flt));
            }

            return fldrs.ToArray();
        }
    }

    public IProjectFile[] Files
    {
        get 
        {
            List<IProjectFile> files = new List<IProjectFile>();
            
            foreach (VCFile file in (IVCCollection)filter.Files)
                files.Add(new VcProjectFile(file));
            
            return files.ToArray();
        }
    }

    public string Name
    {
        get { return filter.Name; }
    }

    #endregion
}
