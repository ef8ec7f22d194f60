using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace BSPEngine
{
	/// <summary>
	/// Flags as a Makefile holds them: the group markers are stated explicitly (START_GROUP/END_GROUP)
	/// and may name frameworks and Linux packages too.
	/// </summary>
	public class ToolFlagsExtendedLinkerGroups : ToolFlags
	{
		public string START_GROUP;
		public string END_GROUP;
		public string[] AdditionalFrameworks;
		public string[] LinuxPackages;

		protected override void WriteExtraMakeFileLists(Action<string, IEnumerable<string>> list)
		{
			list("MACOS_FRAMEWORKS", AdditionalFrameworks);
			list("LINUX_PACKAGES", LinuxPackages);
		}

		[XmlIgnore]
		public override string StartGroup => START_GROUP ?? base.StartGroup;

		[XmlIgnore]
		public override string EndGroup => END_GROUP ?? base.EndGroup;

		static readonly Regex LinkerScriptArgument = new Regex("(^| )-T *(\"[^\"]+\"|[^ ]+)");

		/// <summary>
		/// A linker script given as -T inside LDFLAGS moves into LinkerScript, so it is edited in one place.
		/// </summary>
		public void MakeLinkerScriptExplicit()
		{
			if (!string.IsNullOrEmpty(LinkerScript) || LDFLAGS == null)
				return;
			var m = LinkerScriptArgument.Match(LDFLAGS);
			if (!m.Success)
				return;
			LinkerScript = m.Groups[2].Value.Trim('"');
			LDFLAGS = LDFLAGS.Remove(m.Index, m.Length).Trim();
		}
	}
}
