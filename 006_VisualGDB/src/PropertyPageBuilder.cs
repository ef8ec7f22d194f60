using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Build.MSBuild;

/// <summary>
/// Works out the MSBuild toolchain profile of a GCC toolchain for IntelliSense: what the compiler
/// defines and searches with no options (for C, C++ and both), and what each option of the
/// compiler's property pages (and of the toolchain's own switch list) adds to that, as a
/// condition on the option's MSBuild property.
/// </summary>
internal class PropertyPageBuilder
{
	readonly TargetController _Controller;
	readonly VariableManager _Variables;
	readonly ManagedToolchain _Toolchain;
	readonly string[] _PropertyPages;
	readonly MSBuildSwitchList _SwitchList;

	public PropertyPageBuilder(TargetController controller, VariableManager variables, ManagedToolchain toolchain, string[] propertyPages, MSBuildSwitchList switchList)
	{
		_Controller = controller;
		_Variables = variables;
		_Toolchain = toolchain ?? throw new ArgumentNullException(nameof(toolchain));
		_PropertyPages = propertyPages ?? new string[0];
		_SwitchList = switchList;
	}

	/// <summary>One value of an option: the MSBuild property, the value, and the compiler switch it stands for.</summary>
	struct OptionValue
	{
		public string Property, Value, Switch;
		public MSBuildToolchainProfile.Condition.PropertyScope Scope;
	}

	/// <summary>
	/// The two stages are reported to the task: the settings without options, then those that
	/// depend on options. An option whose switch adds nothing gets no entry.
	/// </summary>
	public MSBuildToolchainProfile BuildProfile(IBuildTask task)
	{
		var profile = new MSBuildToolchainProfile();

		task?.ReportTaskProgress("Detecting standard settings");
		var c = Detect("c", null) ?? throw new Exception("The C compiler of " + _Toolchain + " could not be run");
		var cpp = Detect("c++", null) ?? throw new Exception("The C++ compiler of " + _Toolchain + " could not be run");
		profile.BaseSettings = c.Intersect(cpp);
		profile.ExtraPlainCSettings = c.Except(profile.BaseSettings);
		profile.ExtraCPPSettings = cpp.Except(profile.BaseSettings);
		task?.ReportTaskCompletion(true);

		task?.ReportTaskProgress("Detecting conditional settings");
		var options = ReadPropertyPages().Concat(ReadSwitchList()).ToList();
		for (int i = 0; i < options.Count; i++)
		{
			if (task?.IsAborted == true)
				throw new OperationCanceledException();
			var option = options[i];
			task?.ReportTaskProgress(i, options.Count, option.Property + " = " + option.Value);
			var withOption = Detect("c++", option.Switch);
			if (withOption == null)
				continue;
			var added = withOption.Value.Except(cpp);
			if (added.IsEmpty)
				continue;
			profile.OptionContexts.Add(new MSBuildToolchainProfile.OptionContext
			{
				Condition = new MSBuildToolchainProfile.Condition.Property { PropertyName = option.Property, Value = option.Value, Scope = option.Scope },
				AddedSettings = added,
			});
		}
		task?.ReportTaskCompletion(true);
		return profile;
	}

	/// <summary>What the compiler reports for the language with the extra arguments; null when it could not be run.</summary>
	MSBuildToolchainProfile.DiscoveredSettings? Detect(string language, string arguments)
	{
		var definition = _Toolchain.ComputedToolchain;
		string gcc = definition?.GCC;
		if (string.IsNullOrEmpty(gcc))
			return null;
		if (_Variables != null)
			gcc = _Variables.ExpandVariables(gcc);

		RawGCCSpecs specs;
		if (_Controller != null)
			specs = GCCSpecsDetector.DetectSpecs(args => Run(_Controller, gcc, args, definition), language, arguments);
		else
			using (var local = TargetController.Create())
				specs = GCCSpecsDetector.DetectSpecs(args => Run(local, gcc, args, definition), language, arguments);
		if (specs == null)
			return null;
		return new MSBuildToolchainProfile.DiscoveredSettings
		{
			PreprocessorMacros = specs.PreprocessorMacros.ToArray(),
			RawIncludeDirectories = specs.RawIncludeDirs.ToArray(),
		};
	}

	static string[] Run(TargetController controller, string gcc, string arguments, VisualGDB.Wizard.Toolchains.ToolchainDefinition definition)
	{
		var result = controller.ExecuteArray(out int code, gcc, arguments, null, definition.Environment, 10000, true, null);
		return code == 0 ? result : null;
	}

	/// <summary>
	/// The options of the MSBuild property pages (rule files): each value of an EnumProperty and
	/// the set state of a BoolProperty that has a switch; the rule's SwitchPrefix ("-") goes in
	/// front of the switch.
	/// </summary>
	IEnumerable<OptionValue> ReadPropertyPages()
	{
		foreach (var page in _PropertyPages)
		{
			if (!File.Exists(page))
				continue;
			var root = XDocument.Load(page).Root;
			if (root == null)
				continue;
			string prefix = (string)root.Attribute("SwitchPrefix") ?? "-";
			foreach (var property in root.Descendants())
			{
				string name = (string)property.Attribute("Name");
				if (name == null)
					continue;
				if (property.Name.LocalName == "BoolProperty")
				{
					string sw = (string)property.Attribute("Switch");
					if (!string.IsNullOrEmpty(sw))
						yield return new OptionValue { Property = name, Value = "true", Switch = prefix + sw, Scope = MSBuildToolchainProfile.Condition.PropertyScope.Compiler };
				}
				else if (property.Name.LocalName == "EnumProperty")
				{
					foreach (var value in property.Elements().Where(e => e.Name.LocalName == "EnumValue"))
					{
						string sw = (string)value.Attribute("Switch");
						string valueName = (string)value.Attribute("Name");
						if (!string.IsNullOrEmpty(sw) && valueName != null)
							yield return new OptionValue { Property = name, Value = valueName, Switch = prefix + sw, Scope = MSBuildToolchainProfile.Condition.PropertyScope.Compiler };
					}
				}
			}
		}
	}

	/// <summary>
	/// The options of the toolchain's switch list that affect IntelliSense: each "name|switch"
	/// value of an enumerated switch (its IntelliSense list when it has one) and the true state of
	/// a boolean one. They are toolchain-wide settings.
	/// </summary>
	IEnumerable<OptionValue> ReadSwitchList()
	{
		if (_SwitchList?.Groups == null)
			yield break;
		foreach (var group in _SwitchList.Groups)
			foreach (var option in group.Switches ?? new MSBuildSwitchList.Switch[0])
			{
				if (!option.AffectsIntelliSense)
					continue;
				if (option is MSBuildSwitchList.Switch.EnumSwitch enumSwitch)
				{
					string list = enumSwitch.IntelliSenseValueList ?? enumSwitch.CompactValueList ?? "";
					foreach (var entry in list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
					{
						var parts = entry.Split('|');
						if (parts.Length >= 2 && parts[1] != "")
							yield return new OptionValue { Property = option.InternalName, Value = parts[0], Switch = "-" + parts[1], Scope = MSBuildToolchainProfile.Condition.PropertyScope.Toolchain };
					}
				}
				else if (option is MSBuildSwitchList.Switch.BooleanSwitch boolSwitch && !string.IsNullOrEmpty(boolSwitch.ValueForTrue))
					yield return new OptionValue { Property = option.InternalName, Value = "true", Switch = boolSwitch.ValueForTrue, Scope = MSBuildToolchainProfile.Condition.PropertyScope.Toolchain };
			}
	}
}
