/*
 * Adapts Visual Studio C++ project engine files and filters to the GalleRio project interfaces.
 * ProjectFolderWrapper walks a filter's subfilters and files, building new wrappers on each read
 * of Subfolders or Files. ProjectFileWrapper answers per-configuration questions by scanning the
 * file's configurations for one whose Name equals the given string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using VC = Microsoft.VisualStudio.VCProjectEngine;

class ProjectFileWrapper : GalleRio.IProjectFile
{
	VC.VCFile _file;
	public ProjectFileWrapper(VC.VCFile file)
	{
		_file = file;
	}
	public string FullPath { get { return _file.FullPath; } }
	public void ExcludeFromBuild(string platform, bool exclude)
	{
		VC.IVCCollection configurations = (VC.IVCCollection)_file.FileConfigurations;
		// The collection is indexed from 1, so the loop runs from 1 to Count inclusive; each
		// configuration whose name matches is updated, and an unmatched name changes nothing.
		for(int i = 1; i <= configurations.Count; i++)
		{
			VC.VCFileConfiguration fc = (VC.VCFileConfiguration)configurations.Item(i);
			if(fc.Name == platform)
				fc.ExcludedFromBuild = exclude;
		}
	}
	public string ExpandMacros(string platform, string value)
	{
		VC.IVCCollection configurations = (VC.IVCCollection)_file.FileConfigurations;
		for(int i = 1; i <= configurations.Count; i++)
		{
			VC.VCFileConfiguration fc = (VC.VCFileConfiguration)configurations.Item(i);
			if(fc.Name == platform)
				return fc.Evaluate(value);
		}
		// Null means no configuration with that name was found.
		return null;
	}
	public void ReplaceRelativePath(string newValue) { _file.RelativePath = newValue; }
	public bool IsExcludedFromBuild(string configuration)
	{
		VC.IVCCollection configurations = (VC.IVCCollection)_file.FileConfigurations;
		for(int i = 1; i <= configurations.Count; i++)
		{
			VC.VCFileConfiguration fc = (VC.VCFileConfiguration)configurations.Item(i);
			if(fc.Name == configuration)
				return fc.ExcludedFromBuild;
		}
		// An unknown configuration name reads as included rather than raising an error.
		return false;
	}
	public string ItemType { get { return _file.ItemType; } set { _file.ItemType = value; } }
	public string GetCustomPropertyValue(string platform, string propName)
	{
		VC.IVCCollection configurations = (VC.IVCCollection)_file.FileConfigurations;
		for(int i = 1; i <= configurations.Count; i++)
		{
			VC.VCFileConfiguration fc = (VC.VCFileConfiguration)configurations.Item(i);
			if(fc.Name == platform)
			{
				// When the configuration's tool does not expose rule property storage, the call
				// throws, so a null result still means only that no configuration matched.
				VC.IVCRulePropertyStorage custom = fc.Tool as VC.IVCRulePropertyStorage;
				if(custom == null)
					throw new InvalidOperationException("The file item does not contain any custom properties");
				return custom.GetEvaluatedPropertyValue(propName);
			}
		}
		return null;
	}
}

class ProjectFolderWrapper : GalleRio.IProjectFolder
{
	VC.VCFilter _folder;
	readonly bool _root;
	public ProjectFolderWrapper(VC.VCFilter folder, bool root = false)
	{
		// Rejecting null here lets the getters use _folder without checks.
		if(folder == null)
			throw new ArgumentException("Trying to wrap a non-existing folder");
		_folder = folder;
		_root = root;
	}
	public GalleRio.IProjectFolder[] Subfolders
	{
		get
		{
			List<GalleRio.IProjectFolder> coll = new List<GalleRio.IProjectFolder>();
			// A null Filters collection yields an empty array, and subfolders are wrapped with
			// root left false.
			if(_folder.Filters != null)
				foreach(VC.VCFilter sub in (VC.IVCCollection)_folder.Filters)
					coll.Add(new ProjectFolderWrapper(sub));
			return coll.ToArray();
		}
	}
	public GalleRio.IProjectFile[] Files
	{
		get
		{
			List<GalleRio.IProjectFile> coll = new List<GalleRio.IProjectFile>();
			foreach(VC.VCFile file in (VC.IVCCollection)_folder.Files)
				coll.Add(new ProjectFileWrapper(file));
			return coll.ToArray();
		}
	}
	public string Name { get { return _folder.Name; } }
}
