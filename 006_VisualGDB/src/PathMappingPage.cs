/*
 * Property page that edits a project's custom source directory mapping in a WPF PathMappingEditor.
 * The nested provider creates the page and calls TryUpdateProjectContext first, which stores the
 * managed toolchain and links the editor's resources to the context's remote host. ImportSettings
 * then shows the toolchain's computed mapping next to the project's CustomSourceDirectories, and
 * ExportSettings writes the editor's mapping back. Each change in the editor is raised again as
 * SettingsChanged with no flags.
 */
using System;
using System.Drawing;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Common_GUI.WPF;

internal class PathMappingPage : IWpfHost, IPropertyPage
{
    private ManagedToolchain _Toolchain;
    private PathMappingEditor _Editor;

    public void ImportSettings(object settings, object context)
    {
        ProjectSubsystemSettingsBase projectSettings = TypedCast.Cast<ProjectSubsystemSettingsBase>(settings);
        // Null when the context had no toolchain or no computed toolchain, or when
        // TryUpdateProjectContext has not run.
        _Editor.MappingFromToolchain = _Toolchain?.ComputedToolchain?.SourceDirMapping;
        // TypedCast.Cast throws if settings is null or is not a ProjectSubsystemSettingsBase.
        _Editor.Mapping = projectSettings.CustomSourceDirectories;
    }

    public void ExportSettings(object settings, IProjectServiceHost host)
    {
        ProjectSubsystemSettingsBase projectSettings = TypedCast.Cast<ProjectSubsystemSettingsBase>(settings);
        projectSettings.CustomSourceDirectories = _Editor.Mapping;
    }

    public bool TryUpdateProjectContext(ProjectContext3 context, ComponentPair components)
    {
        // A null context is accepted: the toolchain becomes null, UpdateResources is skipped, and
        // the method still returns true.
        _Toolchain = context?.Toolchain2;
        RemoteFSAccessor.RegisterFSAccessor(_Editor.Resources, context?.DefaultRemoteHost, null);
        context?.UpdateResources(_Editor.Resources, null, false);
        return true;
    }

    public PathMappingPage()
    {
        _Editor = new PathMappingEditor { DataContext = this };
        _Editor.SettingsChanged += OnEditorSettingsChanged;
    }

    private void OnEditorSettingsChanged(object sender, EventArgs e)
    {
        SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
    }

    /// <summary>
    /// Null here; the page's content is the editor returned by WPFControl.
    /// </summary>
    public System.Windows.Forms.Control Control
    {
        get
        {
            return null;
        }
    }

    public AutoSizeKind AutoSizeMode
    {
        get
        {
            return AutoSizeKind.GrowAndShrink;
        }
    }

    public System.Windows.UIElement WPFControl
    {
        get
        {
            return _Editor;
        }
    }

    public event SettingsChangedHandler SettingsChanged;

    public class PathMappingPageProvider : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
    {
        public int SortOrder
        {
            get
            {
                // 16777216 is 2^24, the same value as TypedCast.ProjectFlagD.
                return 16777216;
            }
        }

        public Image Icon
        {
            get
            {
                return VisualGDB.Properties.Resources.path_folder;
            }
        }

        public string Title
        {
            get
            {
                return "Path mapping";
            }
        }

        /// <summary>
        /// The context may be null; TryUpdateProjectContext handles that case before the page is
        /// returned.
        /// </summary>
        public IPropertyPage CreatePropertyPage(ProjectContext3 context, ComponentPair components)
        {
            PathMappingPage page = new PathMappingPage();
            page.TryUpdateProjectContext(context, components);
            return page;
        }
    }
}
