using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBProjectHelpers;

namespace BSPEngine
{
	/// <summary>
	/// An embedded project's build context for one configuration, as its project subsystem gives
	/// it out (EmbeddedProjectSubsystem.Query): the device configured from the project's embedded
	/// profile, its memory map, the frameworks the project references with their configuration and
	/// the configuration files they bring, and the compiler's built-in settings for the device.
	/// The property pages work on a ConfigurationModel (GetState, then SetModel); SetState writes
	/// what they chose back into the profile.
	/// </summary>
	public partial class ConfigurationRefresher : IBspSession
	{
		readonly ProjectContext4 _Context;
		readonly string _ProfileFilePath;
		readonly EmbeddedProfile _Profile;
		readonly ManagedToolchain _Toolchain;
		readonly EmbeddedProjectSubsystem _Subsystem;
		ConfigurationModel _Model;
		LoadedBSP.ConfiguredMCU _Target;
		bool _TargetLoaded;

		internal ConfigurationRefresher(ProjectContext4 context, string profileFilePath, EmbeddedProfile profile, ManagedToolchain toolchain, EmbeddedProjectSubsystem subsystem, ConfigurationModel model)
		{
			_Context = context;
			_ProfileFilePath = profileFilePath;
			_Profile = profile ?? throw new ArgumentNullException(nameof(profile));
			_Toolchain = toolchain;
			_Subsystem = subsystem ?? throw new ArgumentNullException(nameof(subsystem));
			_Model = model;
		}

		/// <summary>
		/// The device with its configuration values, configured on first use from the profile and
		/// the model (whose toolchain override, if any, it is built for); null when it cannot be.
		/// </summary>
		public LoadedBSP.ConfiguredMCU Target
		{
			get
			{
				if (!_TargetLoaded)
				{
					_Target = _Subsystem.ConfigureMcu(_Profile.McuID, _Profile.MCUProperties, _Model);
					_TargetLoaded = true;
				}
				return _Target;
			}
		}

		/// <summary>
		/// Makes the session work on the given model (as the property pages edit it); a toolchain
		/// given here becomes the model's toolchain override. The device is configured again on
		/// next use.
		/// </summary>
		internal void SetModel(ConfigurationModel model, ManagedToolchain toolchainOverride)
		{
			if (model != null && toolchainOverride != null)
				model.QuickToolchainOverride = toolchainOverride;
			_Model = model;
			_TargetLoaded = false;
			_Target = null;
		}

		/// <summary>
		/// The frameworks of the model when it names them, else those of the profile.
		/// </summary>
		public ConfiguredFrameworkSet Frameworks => _Model?.Frameworks ?? new ConfiguredFrameworkSet { IDs = _Profile.ReferencedFrameworks, Config = _Profile.FrameworkProperties };

		/// <summary>
		/// The referenced frameworks that fit the device, looked up by ID or class ID among the
		/// frameworks of its BSP and the shared ones for its toolchain (the BSP's own win).
		/// </summary>
		IEnumerable<EmbeddedFramework> ResolveFrameworks()
		{
			var mcu = Target;
			var ids = new HashSet<string>(Frameworks?.IDs ?? new string[0], StringComparer.InvariantCultureIgnoreCase);
			if (mcu == null || ids.Count == 0)
				yield break;

			var candidates = (mcu.BSP?.BSP?.Frameworks ?? new EmbeddedFramework[0]).AsEnumerable();
			if (mcu.BSP?.Toolchain != null)
				candidates = candidates.Concat(HostHelpers.BspManager.EnumerateFrameworks(mcu.BSP.Toolchain));

			var seen = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			foreach (var fw in candidates)
			{
				if (fw == null || !fw.IsCompatibleWithMCU(mcu.ExpandedMCU?.ID))
					continue;
				if (!ids.Contains(fw.ID ?? "") && !(fw.ClassID != null && ids.Contains(fw.ClassID)))
					continue;
				if (seen.Add(fw.IDForReferenceList ?? ""))
					yield return fw;
			}
		}

		/// <summary>The templates of the configuration files the referenced frameworks bring.</summary>
		public IEnumerable<ConfigurationFileTemplate> GetConfigurationFiles()
		{
			return ResolveFrameworks().SelectMany(fw => fw.ConfigurationFileTemplates ?? new ConfigurationFileTemplate[0]).ToArray();
		}

		/// <summary>
		/// The memory map from the given linker script, or (without one) the map the project's
		/// device and extra memories give.
		/// </summary>
		AdvancedMemoryMap IBspSession.GetMemoryMap(LinkerScriptInfo linkerScript) => _Subsystem.LoadMemoryMap(Target, linkerScript, _Context);

		/// <summary>
		/// Sets configuration values of the device, in the profile as well; a null value removes
		/// the entry. The profile is written when the project's settings are saved.
		/// </summary>
		public void Apply(Dictionary<string, string> values)
		{
			if (values == null)
				return;
			var properties = PropertyDictionary.ReadPropertyDictionary(_Profile.MCUProperties) ?? new Dictionary<string, string>();
			foreach (var kv in values)
			{
				if (kv.Value == null)
				{
					properties.Remove(kv.Key);
					Target?.Configuration.Remove(kv.Key);
				}
				else
				{
					properties[kv.Key] = kv.Value;
					if (Target != null)
						Target.Configuration[kv.Key] = kv.Value;
				}
			}
			_Profile.MCUProperties = PropertyDictionary.MakePropertyDictionary(properties);
		}

		/// <summary>
		/// Runs the toolchain's compiler with the device's compilation flags on top of the given
		/// flags and reads its built-in include directories and macros; null when there is no
		/// compiler to run.
		/// </summary>
		RawGCCSpecs IBuildContext2.GetRawGccSpecs(ToolchainContext context)
		{
			string gcc = (context.ManagedToolchain ?? _Toolchain)?.ComputedToolchain?.GCC;
			if (string.IsNullOrEmpty(gcc))
				return null;

			ToolFlags flags = context.ToolFlags ?? new ToolFlags();
			var deviceFlags = Target?.ExpandToolFlags(Target.ExpandedMCU?.CompilationFlags);
			if (deviceFlags != null)
				flags = flags.Merge(deviceFlags);

			return GCCSpecsDetector.DetectSpecs(new RunGCCWithEmptyInput(arguments => ProbeBase.RunTool(flags, gcc, arguments, null)), "c++", null);
		}

		/// <summary>
		/// A model the property pages can edit: the session's toolchain override and properties,
		/// with the frameworks as they are now.
		/// </summary>
		object IStateHolder.GetState()
		{
			return new ConfigurationModel
			{
				Descriptor = _Model?.Descriptor,
				QuickToolchainOverride = _Model?.QuickToolchainOverride,
				Properties = _Model?.Properties == null ? null : new Dictionary<string, object>(_Model.Properties),
				Frameworks = Frameworks,
				Configurations = _Model?.Configurations,
			};
		}

		/// <summary>
		/// Takes over a model the property pages edited: its frameworks go into the profile, which is
		/// saved, and the session works on the model from then on.
		/// </summary>
		void IStateHolder.SetState(IBuildContext context, object state)
		{
			if (!(state is ConfigurationModel model))
				return;
			if (model.Frameworks != null)
			{
				_Profile.ReferencedFrameworks = model.Frameworks.IDs;
				_Profile.FrameworkProperties = model.Frameworks.Config;
				if (_ProfileFilePath != null)
					_Subsystem.SaveProfile();
			}
			SetModel(model, null);
		}

		/// <summary>The session holds no resources of its own; the subsystem keeps the profile.</summary>
		public void Dispose()
		{
			_Target = null;
			_TargetLoaded = false;
		}
	}
}
