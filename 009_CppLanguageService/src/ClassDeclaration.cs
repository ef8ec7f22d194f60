using System;

/// <summary>
/// A class as the engine describes it for generating code in it: its name and the virtual methods
/// it inherits that it could override.
/// </summary>
[Serializable]
public class ClassDeclaration
{
	[Serializable]
	public class ParameterInfo
	{
		public string Name;
		public string Type;
	}

	/// <summary>
	/// One method that can be overridden. Flags bit 0 marks a method already implemented, bit 1
	/// one whose class name is written without a separating space (e.g. a nested scope).
	/// </summary>
	[Serializable]
	public class MethodInfo
	{
		public string Name;
		public string ClassName;
		/// <summary>The declaration as written in the base class.</summary>
		public string DeclarationText;
		public ParameterInfo[] Parameters = new ParameterInfo[0];
		public int Flags;
	}

	public string Name;
	public MethodInfo[] Methods;
}
