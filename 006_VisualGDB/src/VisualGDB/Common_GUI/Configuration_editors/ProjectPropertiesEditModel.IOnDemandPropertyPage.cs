using System;
using System.ComponentModel;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    internal partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// An entry of the page list of the project properties window; the page behind it is
        /// created only when the entry is first selected.
        /// </summary>
        public interface IOnDemandPropertyPage
        {
            string Text { get; }
        }
    }
}
