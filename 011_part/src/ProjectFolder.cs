/*
 * Wraps a project filter so its child folders and files can be listed. Each property read builds a
 * new array of new wrappers.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.VCProjectEngine;
using GalleRio;

internal class ProjectFolder : GalleRio.IProjectFolder
{
	VCFilter f;
	readonly bool is_project_root;
	public ProjectFolder(VCFilter f, bool IsProjectRoot = false)
	{
		// A null filter is refused at construction, so the members below never see one.
		if (f == null) throw new ArgumentException("Trying to wrap a non-existing folder");
		this.f = f;
		is_project_root = IsProjectRoot;
	}

	public GalleRio.IProjectFolder[] Subfolders
	{
		get
		{
			List<GalleRio.IProjectFolder> lst = new List<GalleRio.IProjectFolder>();
			// A null Filters collection gives an empty array; each child folder is wrapped with
			// IsProjectRoot left false.
			if (f.Filters != null) foreach (VCFilter fl in (IVCCollection)f.Filters) lst.Add(new ProjectFolder(fl));
			return lst.ToArray();
		}
	}

	public GalleRio.IProjectFile[] Files
	{
		get
		{
			List<GalleRio.IProjectFile> lst = new List<GalleRio.IProjectFile>();
			foreach (VCFile fl in (IVCCollection)f.Files) lst.Add(new ProjectFile(fl));
			return lst.ToArray();
		}
	}

	public string Name { get { return f.Name; } }
}
