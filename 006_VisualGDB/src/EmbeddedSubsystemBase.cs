/*
 * Provides a common base for embedded project subsystems that build on the local machine. The
 * remote-session and source-transfer members are fixed stubs: the subsystem never connects, never
 * syncs and never deploys, and Resolve returns a transfer handler that does nothing. The MCU
 * definition file is read from the external embedded project settings with variables expanded. It
 * is written back through the loaded CMake project, which is then asked to save its configuration.
 * Query combines this object, the MCU that the derived class supplies through GetConfiguredMcu,
 * and the project context into a project instance. LoadMemoryMap prefers the linker script and
 * falls back to the MCU's own map.
 */
using BSPEngine;
using static BSPEngine.LoadedBSP;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.ExternalProjectSubsystems.Embedded;
using VisualGDB.TestEngine;
using ZalmeZa.Commands;
using LanlaLix.Logic;
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDBProjectHelpers;
using System.IO;

abstract class EmbeddedSubsystemBase : IBspBuildContext, IRemoteSession, IResourceHolder, IDisposable
{
	readonly string _projectPath;
	readonly ExternalEmbeddedProjectSubsystemSettings Settings;

	public string ProjectName { get; protected set; } = "$(ProjectDir)";

    protected EmbeddedSubsystemBase(ProjectInfo2 bhal)
    {
        // Null when the project settings have another type. In that case GetMcuDefinitionFile
        // returns null.
        Settings = bhal.ProjectConfiguration.Project as ExternalEmbeddedProjectSubsystemSettings;
    }

    public virtual string GetMcuDefinitionFile(ProjectContext4 resolver)
    {
        // Empty or missing settings give null. Otherwise the stored path is returned with its
        // variables expanded.
        if (!string.IsNullOrEmpty(Settings?.MCUDefinitionFile))
            return resolver.CommandTransformer.Transform(Settings.MCUDefinitionFile);
        return null;
    }

    public bool TrySetMcuDefinitionFile(ProjectContext4 resolver, string mcuDefinitionFile,bool tryExtract)
    {
        try
        {
            // Looks up the loaded project by its settings file. When that project is not a
            // CMakeProject, or its settings have another type, nothing changes but true is still
            // returned.
            var storage = HostHelpers.AppServices.ProjectRegistry?.FindProjectBySettingsFile(resolver.ProjectSettings2.SavedFileName)?.GetReport();
            var mc = storage as CMakeProject;
            if (mc != null)
            {
                if (mc.ProjectSettings2?.Project is ExternalEmbeddedProjectSubsystemSettings eps)
                {
                    eps.MCUDefinitionFile = mcuDefinitionFile;
                    // Saving the project's settings is the step that follows the assignment; it only
                    // runs when the settings object has the expected type.
                    mc.RequestConfigurationFileUpdate();
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any exception is shown to the user and reported as false instead of being thrown.
            MessageDialogs.HandleException(ex);
            return false;
        }
    }

    public bool IsBusy => false;

    public bool IsDisposed => false;

    public abstract ConfiguredMCU GetConfiguredMcu(ProjectContext4 bhal, object mcuDefinition);

    public virtual void Dispose()
    {
    }

    public virtual void Apply(IDataSink sink)
    {
        SubsystemRegistrar.RegisterPathMapping(sink);
    }

    public string ProjectPath => _projectPath;

    public RemoteHostSettings HostSettings => null;

    public RemoteHostSettings ActiveHostSettings => null;

    public bool IsConnected => false;

    public void Connect(VariableManager variables, bool interactive, out bool cancelled)
    {
        // Connecting always succeeds at once and does nothing, since IsConnected stays false.
        cancelled = false;
    }

    public virtual ComponentBase Resolve(ProjectContext4 bhal)
    {
        return new NullProcessHandler();
    }

    public virtual void Deploy(RemoteHostSettings hostSettings, VariableManager variables,
        SourceDirMapping mapping, VisualGDBPropertySheet[] sheets)
    {
        
    }

    public virtual void Sync(TestFrameworkInfo testFramework, SourceDirMapping normalizationMapping)
    {
        
    }

    public void Build(ProjectContext4 bhal, ProjectContext3.IToolchainRegistrar registrar, ManagedToolchain toolchain)
    {
        // Registers an embedded build target. When there is no toolchain, it uses the default key
        // and a null BSP toolchain.
        registrar.Register(
            new BuildTarget(ToolchainType.Embedded, toolchain?.BSPToolchain), DefaultSettings.FromKey(toolchain?.Key ?? default(ToolchainKey)));
    }

    public IEnumerable<ISettingsResolver> GetFiles(ProjectContext4 bhal) => null;

    public IEnumerable<IProjectTargetResolver> GetItems(ProjectContext4 bhal) => null;

    public virtual IBuildContext2 Query(ProjectContext4 bhal, object mcuDefinition)
    {
        // The derived class supplies the configured MCU, and this base pairs it with itself and
        // the project context.
        return new ProjectInstanceBase(this, GetConfiguredMcu(bhal, mcuDefinition), bhal);
    }

    public virtual ManagedToolchain GetToolchain(ProjectContext4 bhal)
    {
        return bhal.Toolchain2;
    }

    public virtual ExportOptions Capabilities => ExportOptions.None;

    public virtual NonInstrumentableFunctionCollection NonInstrumentableFunctions => default(NonInstrumentableFunctionCollection);

	public virtual AdvancedMemoryMap LoadMemoryMap(ConfiguredMCU selectedMCU, LinkerScriptInfo selectedLinkerScript, ProjectContext4 projectPropertyCache)
    {
		try
		{
            // A missing script is thrown inside the try, so it is logged like any parse error and
            // the code falls back to the MCU map.
            if (!System.IO.File.Exists(selectedLinkerScript.Path))
                throw new FileNotFoundException("Missing " + selectedLinkerScript);

			return LinkerScriptParser.PopulateEmbeddedMemoryMap(
				selectedLinkerScript.Path, selectedLinkerScript.SearchPath, new OutputLineHandler2(projectPropertyCache.WriteLine));
		}
		catch (Exception ex)
		{
			Logger.Instance.LogException(ex, "failed to load the embedded memory list from the linker script file");
		}

		// Returns null when no MCU is configured or it has no expanded MCU.
		return selectedMCU?.ExpandedMCU?.GetEffectiveMemoryMap();
    }

    public virtual TestFrameworkInfo CreateTestHost(ProjectContext4 bhal, object mcuDefinition, TestFrameworkDefinition testFramework)
    {
        return null;
    }
}
