using System;
using GalleRio;
using VisualGDBProjectHelpers;

/// <summary>
/// The subsystems of the context by kind (for the pages of the project properties) and the
/// changes their pages leave pending until the properties are committed.
/// </summary>
internal partial class ProjectContext3
{
	/// <summary>
	/// The subsystem of the given kind as made for this context; its Apply lists its pages.
	/// </summary>
	public IResourceHolder GetSubsystemByKind(SubsystemKind kind)
	{
		switch (kind)
		{
			case SubsystemKind.a:
				return PathResolver;
			case SubsystemKind.b:
				return HostShortcuts;
			case SubsystemKind.c:
				return extras;
			default:
				throw new ArgumentOutOfRangeException(nameof(kind));
		}
	}

	/// <summary>
	/// The factory of the subsystem of the given kind (it makes the subsystem's settings).
	/// </summary>
	public IValueConverter2 GetFactoryByKind(SubsystemKind kind)
	{
		switch (kind)
		{
			case SubsystemKind.a:
				return subsystemFactory;
			case SubsystemKind.b:
				return backendFactory;
			case SubsystemKind.c:
				return ProjectContext;
			default:
				throw new ArgumentOutOfRangeException(nameof(kind));
		}
	}

	/// <summary>
	/// What applies the changes that the pages of the given kind leave pending: the build step
	/// for the build subsystem, the build context for the project subsystem, the debug subsystem
	/// itself when it keeps such state. Null when the subsystem keeps none.
	/// </summary>
	public IStateHolder GetStateHolder(SubsystemKind kind)
	{
		switch (kind)
		{
			case SubsystemKind.a:
				return Subsystem;
			case SubsystemKind.b:
				return BuildContext as IStateHolder;
			case SubsystemKind.c:
				return extras as IStateHolder;
			default:
				throw new ArgumentOutOfRangeException(nameof(kind));
		}
	}

	/// <summary>
	/// The changes the pages made that are not in the project settings themselves.
	/// </summary>
	public PendingChangeSet PendingChanges => PendingSettings;

	/// <summary>
	/// Applies the pending changes of the pages to the project (its makefiles, CMake files,
	/// framework lists...) through the state holders of the subsystems, while the project is
	/// locked for editing. What a subsystem cannot apply stays pending, so PendingChanges.IsEmpty tells whether
	/// everything was applied.
	/// </summary>
	public void ApplyPendingChanges(IProjectConfiguration item, IProjectConfigurationView view)
	{
		var pending = PendingSettings;
		if (pending == null || pending.IsEmpty)
			return;
		if (item == null)
			throw new ArgumentNullException(nameof(item));

		using (IProjectEditContext editContext = item.GetEditContext(view?.Name))
		{
			var context = new PendingChangesContext(this, editContext, item);

			IStateHolder holder;
			if (pending.Model != null && (holder = GetStateHolder(SubsystemKind.b)) != null)
			{
				holder.SetState(context, pending.Model);
				pending.Model = null;
			}
			if (pending.Payload != null && (holder = GetStateHolder(SubsystemKind.a)) != null)
			{
				holder.SetState(context, pending.Payload);
				pending.Payload = null;
			}
			if (pending.DebugState != null && (holder = GetStateHolder(SubsystemKind.c)) != null)
			{
				holder.SetState(context, pending.DebugState);
				pending.DebugState = null;
			}
		}
	}

	/// <summary>
	/// Adds the compiler and linker settings (e.g. the relocation records or stack usage presets)
	/// to the build step's pending changes, for the given configuration (null: all of them). They
	/// reach the project files when the pending changes are applied (ApplyPendingChanges).
	/// </summary>
	public void UpdateRecords(LinkerSettings settings, string configuration)
	{
		IToolchainConfigurator step = Subsystem ?? throw new ProjectOperationException("The build subsystem of this project cannot change its compiler and linker flags");
		object state = PendingSettings.Payload ?? step.GetState();
		step.ApplyCompilerFlags(settings, configuration, ref state);
		PendingSettings.Payload = state;
	}

	/// <summary>
	/// The project being edited while pending changes are applied; a test framework that a
	/// build step chose is written to the common settings of the project.
	/// </summary>
	class PendingChangesContext : IBuildContext
	{
		readonly ProjectContext3 _Owner;

		public PendingChangesContext(ProjectContext3 owner, IProjectEditContext editContext, IProjectConfiguration configuration)
		{
			_Owner = owner;
			EditContext = editContext;
			Configuration = configuration;
		}

		public ProjectContext4 Project => _Owner;

		public IProjectConfiguration Configuration { get; }

		public IProjectEditContext EditContext { get; }

		public void UpdateToolchainDescriptor(ToolchainDescriptor descriptor)
		{
			if (descriptor == null)
				return;

			var settings = _Owner.ProjectSettings2;
			var common = _Owner.CommonSettings;
			if (common == null)
			{
				common = new VisualGDB.VisualGDBCommonSettings();
				if (settings != null && settings.CommonSettingsFile == null)
					settings.CommonSettings = common;
				_Owner.CommonSettings = common;
			}

			common.TestFrameworkID = descriptor.Name;
			common.TestFrameworkSettings = descriptor.Properties == null ? null : PropertyDictionary.MakePropertyDictionary(descriptor.Properties);

			// Common settings kept in a file of their own are written there; inline ones are
			// saved with the project settings.
			if (settings?.CommonSettings == null && !string.IsNullOrEmpty(settings?.CommonSettingsFile) && !string.IsNullOrEmpty(settings.SavedFileName))
				BSPEngine.XmlTools.SaveObject(common, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(settings.SavedFileName), settings.CommonSettingsFile));
		}
	}
}
