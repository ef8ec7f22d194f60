/*
 * Wraps a project file and answers per-configuration questions by scanning its file configurations
 * for one whose name equals the given string.
 */
using System;
using Microsoft.VisualStudio.VCProjectEngine;
using GalleRio;

internal class ProjectFile : GalleRio.IProjectFile
{
	VCFile f;
	public ProjectFile(VCFile f) { this.f = f; }

	public string FullPath { get { return f.FullPath; } }

	public void ExcludeFromBuild(string config, bool excluded)
	{
		IVCCollection cols = (IVCCollection)f.FileConfigurations;
		// The collection is indexed from 1 to Count. Every matching configuration is updated, and
		// a name that matches none changes nothing.
		for (int i = 1; i <= cols.Count; i++)
		{
			VCFileConfiguration cfg = (VCFileConfiguration)cols.Item(i);
			if (cfg.Name == config) cfg.ExcludedFromBuild = excluded;
		}
	}

	public string ExpandMacros(string config, string statement)
	{
		IVCCollection cols = (IVCCollection)f.FileConfigurations;
		for (int i = 1; i <= cols.Count; i++)
		{
			VCFileConfiguration cfg = (VCFileConfiguration)cols.Item(i);
			if (cfg.Name == config) return cfg.Evaluate(statement);
		}
		// Returned when no configuration has the given name.
		return null;
	}

	public void ReplaceRelativePath(string filePath)
	{
		f.RelativePath = filePath;
	}

	public bool IsExcludedFromBuild(string config)
	{
		IVCCollection cols = (IVCCollection)f.FileConfigurations;
		for (int i = 1; i <= cols.Count; i++)
		{
			VCFileConfiguration cfg = (VCFileConfiguration)cols.Item(i);
			if (cfg.Name == config) return cfg.ExcludedFromBuild;
		}
		// An unknown configuration name reads as not excluded.
		return false;
	}

	public string ItemType
	{
		get { return f.ItemType; }
		set { f.ItemType = value; }
	}

	/// <summary>
	/// Uses the first configuration with that name and always returns the evaluated value; a tool
	/// without rule storage throws, and an unknown name gives null.
	/// </summary>
	public string GetCustomPropertyValue(string config, string property)
	{
		IVCCollection cols = (IVCCollection)f.FileConfigurations;
		for (int i = 1; i <= cols.Count; i++)
		{
			VCFileConfiguration cfg = (VCFileConfiguration)cols.Item(i);
			if (cfg.Name == config)
			{
				IVCRulePropertyStorage set = cfg.Tool as IVCRulePropertyStorage;
				if (set == null) throw new InvalidOperationException("The file item does not contain any custom properties");
                return set.GetEvaluatedPropertyValue(property);
			}
		}
		return null;
	}

}
