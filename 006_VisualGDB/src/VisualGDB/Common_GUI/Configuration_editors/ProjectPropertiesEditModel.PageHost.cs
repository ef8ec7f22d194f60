using System;
using System.ComponentModel;
using GalleRio;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    internal partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// What the pages of one project share: the build context (include directories, macros,
        /// specs) read from the project, which the toolchain test refreshes and the commit writes
        /// back, and the notification of its changes.
        /// </summary>
        private class PageHost
        {
            public PageHost(IProjectConfigurationView project)
            {
                Configuration = project;
                // Only make-based configurations store a build context; others start empty.
                if (project?.Settings is IMakeConfiguration make && project.Item != null)
                    BuildContext = BuildProjectContext.Create(project.Item, make, out _);
                else
                    BuildContext = new BuildProjectContext();
            }

            public BuildProjectContext BuildContext { get; }

            /// <summary>
            /// The configuration whose pages these are.
            /// </summary>
            public IProjectConfigurationView Configuration { get; }

            /// <summary>
            /// Raised when the build context changed, so the pages showing it reload.
            /// </summary>
            public event SettingsChangedHandler BuildContextChanged;

            public void OnBuildContextChanged(object sender, ProjectOptionFlags flags)
            {
                BuildContextChanged?.Invoke(sender ?? this, flags);
            }

            /// <summary>
            /// Writes the build context into the project configuration.
            /// </summary>
            public void SaveTo(IProjectConfigurationView project)
            {
                BuildContext.SaveRawToConfiguration(project);
            }
        }
    }
}
