using System;

/// <summary>
/// What the engine reports for writing a constructor of a class: the class's scope, the
/// arguments of the constructor call being created, the fields that could be initialized and the
/// base classes with the constructors each offers.
/// </summary>
[Serializable]
public class ClassSymbol
{
	/// <summary>
	/// A named value with its type (a field, or a parameter of a base class constructor).
	/// </summary>
	[Serializable]
	public class ParameterInfo
	{
		public string Name;
		public string Type;
	}

	/// <summary>
	/// A base class and its constructors (Options), each with its parameters.
	/// </summary>
	[Serializable]
	public class ParameterGroup
	{
		[Serializable]
		public class ParameterOption
		{
			public ParameterInfo[] Parameters;

			/// <summary>The constructor's parameter list as it reads, e.g. "(int x, const char *name)".</summary>
			public string Text
			{
				get
				{
					var parts = new System.Collections.Generic.List<string>();
					foreach (var parameter in Parameters ?? new ParameterInfo[0])
					{
						string type = parameter.Type ?? "";
						parts.Add(string.IsNullOrEmpty(parameter.Name) ? type : type + (type.EndsWith("*") || type.EndsWith("&") ? "" : " ") + parameter.Name);
					}
					return "(" + string.Join(", ", parts) + ")";
				}
			}
		}

		public string Name;
		public ParameterOption[] Options;
	}

	public CodeModel2.SourceFile Scope;
	public CodeModel2.FunctionArgument[] Arguments = new CodeModel2.FunctionArgument[0];
	public ParameterInfo[] Fields;
	public ParameterGroup[] BaseClasses;
}
