using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    internal partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        private abstract partial class ConfigExporter
        {
            /// <summary>
            /// The Windows Forms control of the page, when the page is made and is no WPF page.
            /// </summary>
            public System.Windows.Forms.Control FormsControl
            {
                get
                {
                    var control = projectBackend?.Control;
                    return control is System.Windows.Forms.Integration.ElementHost ? null : control;
                }
            }

            /// <summary>
            /// The type of the provider the page comes from (e.g. a page's Stub class).
            /// </summary>
            public Type ProviderType => pageSettings?.GetType();
        }

        /// <summary>
        /// What the properties window shows for the page: its WPF content, its Windows Forms control
        /// in a host, or the error of a page that failed to load. Null for a page not made yet.
        /// </summary>
        public object GetPageContent(IOnDemandPropertyPage page)
        {
            if (page is FailedPageTag failed)
                return new TextBlock { Text = failed.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };

            var exporter = page as ConfigExporter;
            if (exporter == null)
                return null;
            if (exporter.WPFControl != null)
                return exporter.WPFControl;
            var forms = exporter.FormsControl;
            if (forms == null)
                return null;
            return new System.Windows.Forms.Integration.WindowsFormsHost { Child = forms };
        }

        /// <summary>
        /// Selects the page that the given provider type makes; false when the list has none.
        /// </summary>
        public bool SelectPageByProviderType(Type providerType)
        {
            if (providerType == null)
                return false;
            var page = PropertyPages.OfType<ConfigExporter>().FirstOrDefault(p => p.ProviderType == providerType);
            if (page == null)
                return false;
            SelectedPage = page;
            return SelectedPage == page;
        }
    }
}
