/*
 * Exportable MSBuild settings: a list of named rules, each holding name-value properties; Rules
 * starts empty.
 */
using System.Collections.Generic;

namespace VisualGDB.Backend
{
	public abstract partial class UserProjectTemplate
	{
		public class ExportableMSBuildSettingCollection
		{
			public List<MSBuildRule> Rules = new List<MSBuildRule>();

		}

		public struct MSBuildProperty
		{
			public string Name;
			public string Value;
		}
		public class MSBuildRule
		{
			public string Name;
			public MSBuildProperty[] Properties;
		}
	}
}
