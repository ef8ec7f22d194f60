using System;
using System.ComponentModel;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    internal partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Where a page entry stands: its page not created yet, created and shown, or failed.
        /// </summary>
        private enum PropertyPageState
        {
            NotCreated,
            Created,
            Failed,
        }
    }
}
