/*
 * Builds a browsable folder tree over a VC project: the project root node and each filter node
 * expose their child filters as FilterFolderNode children keyed by filter name, and their files
 * keyed by file name. Subfolder maps are built lazily on first access and then cached per node,
 * while file maps are rebuilt on every call. Both node kinds read the same shape of collections,
 * one from the VCProject and one from a VCFilter.
 */
using System;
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
			public class FilterFolderNode : FolderNode
			{
				public FilterFolderNode(VCFilter filter)
				{
					this.filter=filter;
				}

				public override Dictionary<string, FolderNode> SubFolders
				{
					get
					{
						// The cache is filled only on first access; if building it throws, the
						// exception is swallowed, the cache stays null and null is returned, so
						// the next access tries again.
						if(subFolderCache==null)
						{
							try
							{
								// OfType skips any collection entries that are not VCFilter, and
								// child nodes are created here but fill their own caches only when
								// first visited.
								subFolderCache=DataExtensions.ToOverridingDictionary<string, FolderNode, VCFilter>(((IVCCollection)filter.Filters).OfType<VCFilter>(), f=>f.Name, f=>new FilterFolderNode(f), null);
							}
							catch
							{
							}
						}
						return subFolderCache;
					}
				}

				/// <summary>
				/// Not cached, so each call re-reads the filter's Files collection and reflects
				/// files added or removed since the previous call.
				/// </summary>
				public override Dictionary<string, VCFile> GetFiles()
				{
					return DataExtensions.ToOverridingDictionary<string, VCFile>(((IVCCollection)filter.Files).OfType<VCFile>(), f=>f.Name, null);
				}

				VCFilter filter;
				Dictionary<string, FolderNode> subFolderCache;
			}

			public class ProjectNodeMappers : FolderNode
			{
				public ProjectNodeMappers(VCProject project)
				{
					this.project=project;
				}

				public override Dictionary<string, FolderNode> SubFolders
				{
					get
					{
						if(subFolderCache==null)
						{
							try
							{
								// Same lazy build as in FilterFolderNode, but it starts from the
								// project's top-level filters.
								subFolderCache=DataExtensions.ToOverridingDictionary<string, FolderNode, VCFilter>(((IVCCollection)project.Filters).OfType<VCFilter>(), f=>f.Name, f=>new FilterFolderNode(f), null);
							}
							catch
							{
							}
						}
						return subFolderCache;
					}
				}

				public override Dictionary<string, VCFile> GetFiles()
				{
					return DataExtensions.ToOverridingDictionary<string, VCFile>(((IVCCollection)project.Files).OfType<VCFile>(), f=>f.Name, null);
				}

				VCProject project;
				Dictionary<string, FolderNode> subFolderCache;
			}
		}
	}
}
