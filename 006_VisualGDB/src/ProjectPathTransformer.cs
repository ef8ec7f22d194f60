using VelmeNex.WPF.FilesAndLists;
using MeldeTia.Tools;

/// <summary>
/// Converts paths between absolute and relative to a base directory using one of two helper sets.
/// </summary>
internal class ProjectPathTransformer : IPathTransformer
{
    private readonly string _BaseDirectory;
    private readonly bool _UsePathHelper;

    public ProjectPathTransformer(string baseDirectory, bool usePathHelper)
    {
        _BaseDirectory = baseDirectory;
        _UsePathHelper = usePathHelper;
    }

    public void MapPath(MapPathEventArgs args)
    {
        if (args.Direction == PathMappingDirection.AbsoluteToRelative)
        {
            if (_UsePathHelper)
            {
                args.Path = PathHelper.GetRelativePath(_BaseDirectory, args.Path, true);
                return;
            }
            args.Path = PathUtils.GetRelativePath(_BaseDirectory, args.Path, false);
            return;
        }

        if (_UsePathHelper)
        {
            args.Path = PathHelper.Combine(_BaseDirectory, args.Path);
            return;
        }
        args.Path = PathUtils.Combine(new string[] { _BaseDirectory, args.Path });
    }

    /// <summary>
    /// Rebasing is deliberately left as a no-op.
    /// </summary>
    public void RebasePath(RebasePathEventArgs args)
    {
    }
}
