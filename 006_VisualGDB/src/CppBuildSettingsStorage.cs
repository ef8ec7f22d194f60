using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The C/C++ compiler settings of a build target as the property pages show them, kept in the
/// target's own list of compiler flags (e.g. the PRIVATE target_compile_options of a CMake target).
/// Each setting is one flag, or one of a few exclusive flags, of that list; ExtraFlags are the
/// flags that no setting stands for.
/// </summary>
internal class CppBuildSettingsStorage
{
	readonly CompilerOption _Flags;

	/// <summary>
	/// flags is the target's flag list: its Value is a string array (or one string of flags
	/// separated by ';').
	/// </summary>
	public CppBuildSettingsStorage(CompilerOption flags)
	{
		_Flags = flags ?? throw new ArgumentNullException(nameof(flags));

		DebugInfoFormat = new ChoiceFlag(this, "", "-g", "-g0", "-g1", "-g2", "-g3", "-ggdb", "-ggdb3");
		GenerateWarnings = new ChoiceFlag(this, "", "-w", "-Wall", "-Wextra");
		TreatWarningsAsErrors = new SwitchFlag(this, "-Werror", false);
		IgnoreStandardIncludes = new SwitchFlag(this, "-nostdinc", false);
		FunctionSections = new SwitchFlag(this, "-ffunction-sections", false);
		DataSections = new SwitchFlag(this, "-fdata-sections", false);
		PositionIndependentCode = new SwitchFlag(this, "-fPIC", false);
		SupportCPPExceptions = new SwitchFlag(this, "-fno-exceptions", true);
		SupportCPPRTTI = new SwitchFlag(this, "-fno-rtti", true);
		DumpStackUsage = new SwitchFlag(this, "-fstack-usage", false);
		VerboseMode = new SwitchFlag(this, "-v", false);
	}

	public CompilerOption DebugInfoFormat { get; }
	public CompilerOption GenerateWarnings { get; }
	public CompilerOption TreatWarningsAsErrors { get; }
	public CompilerOption IgnoreStandardIncludes { get; }
	public CompilerOption FunctionSections { get; }
	public CompilerOption DataSections { get; }
	public CompilerOption PositionIndependentCode { get; }
	public CompilerOption SupportCPPExceptions { get; }
	public CompilerOption SupportCPPRTTI { get; }
	public CompilerOption DumpStackUsage { get; }
	public CompilerOption VerboseMode { get; }

	/// <summary>
	/// The flags of the list that none of the settings above stands for, separated by ';'.
	/// Setting it replaces them and keeps the flags of the settings.
	/// </summary>
	public string ExtraFlags
	{
		get { return string.Join(";", ReadFlags().Where(f => !IsKnownFlag(f))); }
		set
		{
			var known = ReadFlags().Where(IsKnownFlag);
			var extra = (value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim()).Where(f => f != "");
			WriteFlags(known.Concat(extra));
		}
	}

	IEnumerable<FlagSetting> Settings => new[] { DebugInfoFormat, GenerateWarnings, TreatWarningsAsErrors, IgnoreStandardIncludes, FunctionSections, DataSections, PositionIndependentCode, SupportCPPExceptions, SupportCPPRTTI, DumpStackUsage, VerboseMode }.Cast<FlagSetting>();

	bool IsKnownFlag(string flag) => Settings.Any(s => s.Owns(flag));

	List<string> ReadFlags()
	{
		object value = _Flags.Value;
		if (value is string text)
			return text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim()).Where(f => f != "").ToList();
		if (value is IEnumerable<string> list)
			return list.Where(f => !string.IsNullOrEmpty(f)).ToList();
		return new List<string>();
	}

	void WriteFlags(IEnumerable<string> flags)
	{
		_Flags.Value = flags.ToArray();
	}

	/// <summary>
	/// A setting held by flags of the list.
	/// </summary>
	abstract class FlagSetting : CompilerOption
	{
		protected readonly CppBuildSettingsStorage Owner;

		protected FlagSetting(CppBuildSettingsStorage owner)
		{
			Owner = owner;
		}

		public abstract bool Owns(string flag);
		public abstract object[] Choices { get; }
		public abstract object Value { get; set; }
		public bool IsReadOnly => Owner._Flags.IsReadOnly;
		public abstract bool IsDefault(object value);

		/// <summary>
		/// Drops the flags this setting owns and puts the given one (if any) where the first of
		/// them stood, or at the end.
		/// </summary>
		protected void Replace(string newFlag)
		{
			var flags = Owner.ReadFlags();
			int index = flags.FindIndex(Owns);
			flags.RemoveAll(f => Owns(f));
			if (!string.IsNullOrEmpty(newFlag))
			{
				if (index < 0 || index > flags.Count)
					flags.Add(newFlag);
				else
					flags.Insert(index, newFlag);
			}
			Owner.WriteFlags(flags);
		}
	}

	/// <summary>
	/// A yes/no setting held by one flag. With inverted, the flag turns the feature off (as
	/// -fno-exceptions does), so the setting is true while the flag is absent.
	/// </summary>
	class SwitchFlag : FlagSetting
	{
		readonly string _Flag;
		readonly bool _Inverted;

		public SwitchFlag(CppBuildSettingsStorage owner, string flag, bool inverted) : base(owner)
		{
			_Flag = flag;
			_Inverted = inverted;
		}

		public override bool Owns(string flag) => flag == _Flag;

		public override object[] Choices => new object[] { true, false };

		public override object Value
		{
			get { return Owner.ReadFlags().Contains(_Flag) != _Inverted; }
			set
			{
				bool enabled = value is bool b ? b : value is string s && bool.TryParse(s, out b) && b;
				Replace(enabled != _Inverted ? _Flag : null);
			}
		}

		public override bool IsDefault(object value) => value is bool b && b == _Inverted;
	}

	/// <summary>
	/// A setting that is one of a few exclusive flags; "" stands for none of them (the compiler's
	/// default).
	/// </summary>
	class ChoiceFlag : FlagSetting
	{
		readonly string[] _Choices;

		public ChoiceFlag(CppBuildSettingsStorage owner, params string[] choices) : base(owner)
		{
			_Choices = choices;
		}

		public override bool Owns(string flag) => flag != "" && _Choices.Contains(flag);

		public override object[] Choices => _Choices.Cast<object>().ToArray();

		public override object Value
		{
			get { return Owner.ReadFlags().LastOrDefault(Owns) ?? ""; }
			set
			{
				string flag = value?.ToString()?.Trim() ?? "";
				if (flag != "" && !_Choices.Contains(flag))
					throw new ArgumentException("Unsupported value: " + flag);
				Replace(flag);
			}
		}

		public override bool IsDefault(object value) => string.IsNullOrEmpty(value as string);
	}
}
