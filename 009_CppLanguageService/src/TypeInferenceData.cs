using System;

/// <summary>
/// The types the parser inferred for a file (ParsedTranslationUnit.ParseResults.InferenceData, read with RawBlockReader): for
/// each macro or variable it could type, where it is defined and the type it found.
/// </summary>
[Serializable]
public class TypeInferenceData
{
	/// <summary>One inferred type.</summary>
	[Serializable]
	public struct InferredType
	{
		/// <summary>The name of the macro or variable.</summary>
		public string Name;
		/// <summary>The 0-based line of its definition.</summary>
		public int Line;
		/// <summary>The type the parser inferred (e.g. "int", "const char *").</summary>
		public string TypeName;
	}

	public InferredType[] Types;
}
