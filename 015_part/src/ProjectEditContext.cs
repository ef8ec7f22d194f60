/*
 * Presents a VC project filter as a folder node. On first access, Children builds one
 * FilterFolderNode per nested VCFilter, keyed by filter name, and caches the dictionary. GetFiles
 * reads the filter's VCFile entries afresh on every call, keyed by file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalleRio;
using Microsoft.VisualStudio.VCProjectEngine;
using Microsoft.Build.Evaluation;
using MeldeTia.Tools;

#nullable enable

internal partial class ProjectEditContext : IProjectEditContext, IDisposable
{
    private partial class ProjectFolderEditContext : IProjectFolderEditContext
    {
        public abstract partial class FolderNode
        {
            public class FilterFolderNode : FolderNode
            {
                private readonly VCFilter _origObject;
                private Dictionary<string, FolderNode>? _folders;

                public FilterFolderNode(VCFilter o) => _origObject = o;

                public override Dictionary<string, FolderNode> Children
                {
                    get
                    {
                        // The dictionary is built once and reused. If reading the filters throws,
                        // the exception is swallowed and _folders stays null, so this access
                        // returns null and the next one tries again.
                        if (_folders == null)
                        {
                            try
                            {
                                _folders = ((IVCCollection)_origObject.Filters).OfType<VCFilter>().ToOverridingDictionary(x => x.Name, x => (FolderNode)new FilterFolderNode(x));
                            }
                            catch
                            {
                            }
                        }
                        return _folders;
                    }
                }

                /// <summary>
                /// Files are not cached, so files added to the filter since the last call still
                /// show up.
                /// </summary>
                public override Dictionary<string, VCFile> GetFiles() => ((IVCCollection)_origObject.Files).OfType<VCFile>().ToOverridingDictionary(x => x.Name);
            }
        }
    }
}
