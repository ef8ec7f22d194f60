/*
 * Builds and refreshes the property pages shown by the project properties editor, reusing slots in
 * an observable page collection and an image list so page i always shows image i. BuildPages
 * settles on a context (building a default one when none is passed) and stores it as the current
 * settings. It then asks for a fresh page list and, at each position, either moves the old page's
 * state into the new page and swaps it in inside the edit scope, or appends the new page. Extra
 * old pages are removed and disposed. Dispose detaches and disposes every page, and
 * ProjectContextHost passes an ancestor's context source into its hosted WPF content.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    internal partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        private void BuildPages(ProjectContext3 context, EditScope scope)
        {
            // Both are created only on the first call, so later rebuilds update the same
            // collection that views may already be bound to.
            if (pages == null)
                pages = new ObservableCollection<IOnDemandPropertyPage>();
            if (activePageState == null)
                activePageState = new PageHost(project);

            if (context == null)
            {
                // With no context given, a default one is built from the edit context's project
                // settings and the previous current settings, and is then given an inline
                // toolchain ID.
                context = new ProjectContext3(editContext.projectSettings, currentSettings, CollectIDELevelInfo(), false, null, DeploymentStage.c, debuggerSetup);
                LinkerTool.AssignInlineToolchainID(context, ((ProjectInfo2)context).ProjectSettings2.Build as VisualGDB.Backend.Subsystems.BuildSubsystemSettingsWithToolchain);
            }

            currentSettings = context;

            // Pages are built enabled unless the build subsystem exposes a step host, whose
            // IsEnabled then decides.
            bool enabled = true;
            var host = currentSettings.GetBuildSubsystemAs<IBuildStepHost>(false);
            if (host != null)
                enabled = host.IsEnabled;

            var newPages = BuildPropertyPageList(currentSettings, activePageState, project, enabled, debuggerSetup);
            for (int i = 0; i < newPages.Count; i++)
            {
                var page = newPages[i];
                var icon = page.pageSettings.Icon ?? VisualGDB.Properties.Resources.mainIcon;
                try
                {
                    // Existing image slots are overwritten and the list only grows. For example,
                    // with 5 images and 7 pages, slots 0–4 are replaced and 5–6 are added. A
                    // failure is only reported, and the loop goes on.
                    if (iconList.Images.Count <= i)
                        iconList.Images.Add(icon);
                    else
                        iconList.Images[i] = icon;
                }
                catch (Exception ex)
                {
                    MessageDialogs.ShowException("{0} while trying to update image list (total " + iconList.Images.Count.ToString() + "images, index = " + i.ToString() + ")", ex, MessageBoxButtons.OK);
                }

                page.ImageIndex = i;

                if (pages.Count > i)
                {
                    // If the old page is not a ConfigExporter, oldPage is null; the using block
                    // accepts that. Otherwise the old page is disposed right after the new page
                    // takes over its state.
                    var oldPage = pages[i] as ConfigExporter;
                    using (oldPage)
                        page.TakeOverPage(oldPage, currentSettings, Context);

                    // The slot is replaced while the scope returned by ReplacePage is open, and
                    // that scope is disposed after the assignment.
                    using (scope.ReplacePage(oldPage, page))
                        pages[i] = page;
                }
                else
                    pages.Add(page);
            }

            // Surplus pages are trimmed from the end, and each is removed before it is disposed.
            // With 7 old pages and 5 new ones, indices 6 and then 5 go.
            while (pages.Count > newPages.Count)
            {
                var removedPage = pages[pages.Count - 1] as ConfigExporter;
                pages.RemoveAt(pages.Count - 1);
                removedPage?.Dispose();
            }
        }

        public void Dispose()
        {
            if (pages != null)
            {
                // pages is pointed at a new empty collection before the old pages are disposed, so
                // it never holds a disposed page.
                var oldPages = pages.ToArray();
                pages = new ObservableCollection<IOnDemandPropertyPage>();
                foreach (var page in oldPages)
                {
                    var exporter = page as ConfigExporter;
                    if (exporter != null)
                        exporter.Dispose();
                }
            }
        }

        private ComponentPair Context
        {
            // A new pair is built on each access, with the project as Second and its Item as
            // First.
            get { return new ComponentPair { Second = project, First = project.Item }; }
        }

        public class ProjectContextHost : System.Windows.Forms.Integration.ElementHost
        {
            private IProjectContextSource projectContextSource;
            private bool canCreateProjectContext;

            protected virtual void OnVisibleChangedCore(EventArgs e)
            {
                base.OnVisibleChanged(e);
                UpdateProjectContext();
            }

            protected virtual void OnParentChangedCore(EventArgs e)
            {
                base.OnParentChanged(e);
                UpdateProjectContext();
            }

            private void UpdateProjectContext()
            {
                var c = ControlParentLookup.FindAncestor(this);

                // The source is published again only when the found ancestor differs or its
                // CanCreateProjectContext flag changed since the last publish.
                if (c != projectContextSource || (projectContextSource?.CanCreateProjectContext ?? false) != canCreateProjectContext)
                {
                    var f = this.Child as System.Windows.FrameworkElement;
                    if (f != null)
                    {
                        // Clearing the entry first makes the assignment a real change even when c
                        // is the same source and only its flag moved.
                        f.Resources["DravidorProjectContextProvider"] = null;
                        f.Resources["DravidorProjectContextProvider"] = c;
                        // The cache is updated only when the child is a FrameworkElement, so a
                        // later event retries otherwise.
                        projectContextSource = c;
                        canCreateProjectContext = c?.CanCreateProjectContext ?? false;
                    }
                }
            }

            protected virtual void OnSizeChangedCore(EventArgs e)
            {
                base.OnSizeChanged(e);
                // With the horizontal scroll bar hidden, the viewer's content is capped at the
                // host width so it cannot grow wider than the host.
                if (Child is System.Windows.Controls.ScrollViewer && ((System.Windows.Controls.ScrollViewer)Child).HorizontalScrollBarVisibility == System.Windows.Controls.ScrollBarVisibility.Hidden)
                {
                    var f = ((System.Windows.Controls.ScrollViewer)Child).Content as System.Windows.FrameworkElement;
                    if (f != null)
                        f.MaxWidth = Width;
                }

                if (this.Child is System.Windows.FrameworkElement)
                    ((System.Windows.FrameworkElement)this.Child).MaxWidth = this.Width;
            }

            internal void RefreshProjectContext()
            {
                UpdateProjectContext();
            }
        }

        protected struct EditContext
        {
            public VisualGDBProjectSettings2 projectSettings;
            public string savedNameFallback;
            public string fileName;
            public bool isEnabled;
            public bool isSaved;

            /// <summary>
            /// Falls back from the settings' saved name to savedNameFallback and then to fileName.
            /// </summary>
            public string SavedOrFallbackName { get { return projectSettings?.SavedFileName ?? savedNameFallback ?? fileName; } }
        }

        private abstract partial class ConfigExporter : IDisposable, ProjectPropertiesEditModel.IOnDemandPropertyPage, INotifyPropertyChanged
        {
            public IPropertyPageProvider2 pageSettings;
            protected IPropertyPage projectBackend;
            private PropertyPageState pageState;
            private bool isChanged;
            private int pageIndex;
            private System.Windows.Media.ImageSource pageIcon;
            private string pageTitle;
            private PropertyChangedEventHandler propertyChangedHandler;

            /// <summary>
            /// A new enumerator over this page is created on each access, starting from -2.
            /// </summary>
            private IEnumerable<string> Lines { get { return new PropertyPageEnumerator(-2) { Page = this }; } }

            public abstract void Import(ProjectContext4 pc, VisualGDBProjectSettings2 s);
            public abstract ExportedConfig Export(ProjectContext4 pc, VisualGDBProjectSettings2 s);
            public override string ToString()
            {
                // A page shows as its provider's title.
                return pageSettings.Title;
            }
        }
    }
}
