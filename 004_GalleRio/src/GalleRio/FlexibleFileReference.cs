/*
 * Holds a file path in two forms, expanded and original, where the original may contain
 * $-variables. It also carries optional per-file settings.
 */
using System;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;

namespace GalleRio
{
	public struct FlexibleFileReference
	{
		public string ExpandedFullPath;
		public string UnexpandedForm;

		/// <summary>
		/// In the single-path form both fields hold the same string.
		/// </summary>
		public FlexibleFileReference(string onlyPath) { ExpandedFullPath = UnexpandedForm = onlyPath; AdditionalConfiguration = null; }
		public FlexibleFileReference(string expandedFN, string unexpandedFN)
		{
			ExpandedFullPath = expandedFN;
			UnexpandedForm = unexpandedFN;
			AdditionalConfiguration = null;
		}

		public bool HasVariables { get { return UnexpandedFormIfRelevant != null; } }
		public string UnexpandedFormIfRelevant
		{
			get
			{
				// Returns null unless the original form contains '$'; otherwise slashes become
				// backslashes, so "$(Dir)/a.c" yields "$(Dir)\a.c". HasVariables depends on this
				// result.
				if (UnexpandedForm == null || !UnexpandedForm.Contains('$'))
					return null;
				return UnexpandedForm.Replace('/', '\\');
			}
		}
		public override string ToString()
		{
			return ExpandedFullPath;
		}

		public AdvancedFileConfiguration AdditionalConfiguration;
	}
}
