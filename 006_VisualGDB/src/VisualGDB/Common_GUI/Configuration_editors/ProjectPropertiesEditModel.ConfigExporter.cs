using System;
using System.ComponentModel;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    internal partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// An entry of the page list: the provider of its page, the page once made, and how the
        /// page reads its values from the settings (Import) and writes them back (Export).
        /// </summary>
        private abstract partial class ConfigExporter
        {
            /// <summary>
            /// The title shown in the page list.
            /// </summary>
            public virtual string Text => pageTitle ?? pageSettings?.Title;

            /// <summary>
            /// The slot of the page's icon in the model's image list.
            /// </summary>
            public int ImageIndex
            {
                get { return pageIndex; }
                set
                {
                    if (pageIndex == value)
                        return;
                    pageIndex = value;
                    propertyChangedHandler?.Invoke(this, new PropertyChangedEventArgs(nameof(ImageIndex)));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged
            {
                add { propertyChangedHandler += value; }
                remove { propertyChangedHandler -= value; }
            }

            /// <summary>
            /// The WPF content of the page, or null when the page is not a WPF page (or not made).
            /// </summary>
            public object WPFControl
            {
                get
                {
                    var control = projectBackend?.Control;
                    if (control is System.Windows.Forms.Integration.ElementHost host)
                        return host.Child;
                    return null;
                }
            }

            /// <summary>
            /// Makes the page on the first call, reporting its changes to onChanged; later calls give
            /// the existing page the current context.
            /// </summary>
            public virtual void CreatePageIfMissing(ProjectContext3 settings, SettingsChangedHandler onChanged, ProjectPropertiesEditModel model, ComponentPair context)
            {
                if (projectBackend == null)
                {
                    projectBackend = pageSettings.CreatePropertyPage(settings, context) ?? throw new Exception("Failed to create the " + Text + " page");
                    if (onChanged != null)
                        projectBackend.SettingsChanged += onChanged;
                    pageState = PropertyPageState.Created;
                }
                else
                    projectBackend.TryUpdateProjectContext(settings, context);
            }

            /// <summary>
            /// Takes over the page that the entry this one replaces in the list has already made,
            /// when both come from the same kind of provider and the page accepts the new context,
            /// so a rebuilt list does not make its pages again.
            /// </summary>
            public void TakeOverPage(ConfigExporter oldPage, ProjectContext3 settings, ComponentPair context)
            {
                if (oldPage?.projectBackend == null || projectBackend != null)
                    return;
                if (oldPage.GetType() != GetType() || oldPage.pageSettings?.GetType() != pageSettings?.GetType())
                    return;
                if (!oldPage.projectBackend.TryUpdateProjectContext(settings, context))
                    return;

                projectBackend = oldPage.projectBackend;
                pageState = oldPage.pageState;
                isChanged = oldPage.isChanged;
                oldPage.projectBackend = null;
                oldPage.pageState = PropertyPageState.NotCreated;
            }

            /// <summary>
            /// Disposes the page control, if the page was made.
            /// </summary>
            public virtual void Dispose()
            {
                var page = projectBackend;
                projectBackend = null;
                pageState = PropertyPageState.NotCreated;
                page?.Control?.Dispose();
            }

            /// <summary>
            /// Orders the list by the providers' sort order; entries without a provider come first.
            /// </summary>
            public static int CompareByOrder(ConfigExporter left, ConfigExporter right)
            {
                int l = left?.pageSettings?.SortOrder ?? int.MinValue;
                int r = right?.pageSettings?.SortOrder ?? int.MinValue;
                return l.CompareTo(r);
            }

            /// <summary>
            /// A page with its own settings object: the whole project settings.
            /// </summary>
            public class StandalonePageTag : ConfigExporter
            {
                public StandalonePageTag(IPropertyPageProvider2 provider)
                {
                    pageSettings = provider;
                }

                public override void Import(ProjectContext4 pc, VisualGDBProjectSettings2 s)
                {
                    projectBackend?.ImportSettings(s, pc);
                }

                public override ExportedConfig Export(ProjectContext4 pc, VisualGDBProjectSettings2 s)
                {
                    var result = new ExportedConfig();
                    projectBackend?.ExportSettings(s, result);
                    return result;
                }
            }

            /// <summary>
            /// A page of the debugger customization: with a debugger setup it edits that setup,
            /// else the project settings.
            /// </summary>
            public class DebugCustomizationPageTag : StandalonePageTag
            {
                readonly AlternateDebuggerSetup _DebugSetup;

                public DebugCustomizationPageTag(IPropertyPageProvider2 provider, AlternateDebuggerSetup debugSetup) : base(provider)
                {
                    _DebugSetup = debugSetup;
                }

                public override void Import(ProjectContext4 pc, VisualGDBProjectSettings2 s)
                {
                    projectBackend?.ImportSettings((object)_DebugSetup ?? s, pc);
                }

                public override ExportedConfig Export(ProjectContext4 pc, VisualGDBProjectSettings2 s)
                {
                    var result = new ExportedConfig();
                    projectBackend?.ExportSettings((object)_DebugSetup ?? s, result);
                    return result;
                }
            }

            /// <summary>
            /// A page of the IntelliSense setup the pages share: the IntelliSense directories page
            /// reads and writes the build context of the page host (include directories,
            /// macros...) and tells the other pages when it changed it; the other IntelliSense
            /// pages edit the IntelliSense settings of the project settings.
            /// </summary>
            public class SettingsPageTag : ConfigExporter
            {
                readonly PageHost _Host;

                public SettingsPageTag(PageHost host)
                {
                    _Host = host;
                }

                public override void Import(ProjectContext4 pc, VisualGDBProjectSettings2 s)
                {
                    if (projectBackend is IntelliSenseDirectoriesPage directories)
                        directories.LoadSettings(_Host.BuildContext, _Host.Configuration?.Item);
                    else
                        projectBackend?.ImportSettings(s, pc);
                }

                public override ExportedConfig Export(ProjectContext4 pc, VisualGDBProjectSettings2 s)
                {
                    var result = new ExportedConfig();
                    if (projectBackend is IntelliSenseDirectoriesPage directories)
                    {
                        directories.SaveSettings(_Host.BuildContext);
                        _Host.OnBuildContextChanged(this, ProjectOptionFlags.None);
                    }
                    else
                        projectBackend?.ExportSettings(s, result);
                    return result;
                }
            }
        }

        /// <summary>
        /// Stands in the page list for a page that failed to load; it shows the error and has no
        /// settings to read or write.
        /// </summary>
        private class FailedPageTag : ConfigExporter
        {
            public FailedPageTag(Exception error)
            {
                Error = error;
            }

            public Exception Error { get; }

            public override string Text => "Error: " + Error?.Message;

            public override void CreatePageIfMissing(ProjectContext3 settings, SettingsChangedHandler onChanged, ProjectPropertiesEditModel model, ComponentPair context)
            {
            }

            public override void Import(ProjectContext4 pc, VisualGDBProjectSettings2 s)
            {
            }

            public override ExportedConfig Export(ProjectContext4 pc, VisualGDBProjectSettings2 s)
            {
                return null;
            }
        }
    }
}
