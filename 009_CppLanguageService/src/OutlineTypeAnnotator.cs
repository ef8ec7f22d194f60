using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Refines the outline records of a file with the types the parser inferred (TypeInferenceData): a folded run of
/// #define lines shows the types of the macros it defines.
/// </summary>
internal static class OutlineTypeAnnotator
{
	/// <summary>
	/// The records with the inferred types added to the folded text of each #define run that defines
	/// typed macros; the other records are returned as they are.
	/// </summary>
	public static OutlineBuilder.OutlineRecord[] AddInferredTypes(string filePath, OutlineBuilder.OutlineRecord[] records, TypeInferenceData inferred, ParserOptions options)
	{
		if (records == null || inferred?.Types == null || inferred.Types.Length == 0)
			return records;
		var types = inferred.Types.Where(t => !string.IsNullOrEmpty(t.Name) && !string.IsNullOrEmpty(t.TypeName)).OrderBy(t => t.Line).ToArray();
		var result = new OutlineBuilder.OutlineRecord[records.Length];
		for (int i = 0; i < records.Length; i++)
		{
			var record = records[i];
			if (record.Kind == OutlineBuilder.OutlineRecord.RecordKind.Defines)
			{
				var inRun = types.Where(t => t.Line >= record.StartLine && t.Line <= record.EndLine).Select(t => t.TypeName + " " + t.Name).ToArray();
				if (inRun.Length > 0)
					record.Text = (record.Text ?? "") + " (" + string.Join(", ", inRun) + ")";
			}
			result[i] = record;
		}
		return result;
	}
}
