/*
 * Root node of a Visual C++ project's folder tree, built from the project's filters and files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.VCProjectEngine;
using MeldeTia.Tools;
using GalleRio;

internal partial class ProjectEditContext : IProjectEditContext, IDisposable
{
	private partial class ProjectFolderEditContext : IProjectFolderEditContext
	{
		public abstract partial class FolderNode
		{
			public class ProjectRootNode : FolderNode
			{
				readonly VCProject _Project;
				Dictionary<string, FolderNode> _Children;

				public ProjectRootNode(VCProject project)
				{
					_Project = project;
				}

				/// <summary>
				/// The filter map is built on first access and cached. If building it throws, the
				/// field stays null, so this returns null and the next access tries again.
				/// </summary>
				public override Dictionary<string, FolderNode> Children
				{
					get
					{
						if (_Children == null)
						{
							try
							{
								// Each top-level VCFilter becomes a FilterFolderNode keyed by the
								// filter's name.
								_Children = ((IEnumerable)(IVCCollection)_Project.Filters).OfType<VCFilter>().ToOverridingDictionary<string, FolderNode, VCFilter>(f => f.Name, f => new FilterFolderNode(f), null);
							}
							catch
							{
							}
						}
						return _Children;
					}
				}

				/// <summary>
				/// Rebuilt on every call rather than cached, keyed by each file's Name.
				/// </summary>
				public override Dictionary<string, VCFile> GetFiles()
				{
					return ((IEnumerable)(IVCCollection)_Project.Files).OfType<VCFile>().ToOverridingDictionary<string, VCFile>(f => f.Name, null);
				}
			}
		}
	}
}
