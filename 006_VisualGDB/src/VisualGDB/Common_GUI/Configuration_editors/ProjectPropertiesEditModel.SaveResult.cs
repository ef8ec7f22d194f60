using System;
using System.ComponentModel;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    internal partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// What saving a page did beyond writing its settings.
        /// </summary>
        private struct SaveResult
        {
            /// <summary>
            /// The toolchain was tested, so the build context was applied again.
            /// </summary>
            public bool ToolchainTested;
        }
    }
}
