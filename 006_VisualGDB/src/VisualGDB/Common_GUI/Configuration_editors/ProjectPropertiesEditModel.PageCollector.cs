using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    internal partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Receives the pages a subsystem lists for the context (IResourceHolder.Apply) and gives
        /// them back in the order they were added.
        /// </summary>
        private class PageCollector : IDataSink, IEnumerable<IPropertyPageProvider2>
        {
            readonly List<IPropertyPageProvider2> _Pages = new List<IPropertyPageProvider2>();

            public PageCollector(ProjectContext3 context)
            {
                Context = context;
            }

            public ProjectContext3 Context { get; }

            public void Add(IPropertyPageProvider2 provider)
            {
                if (provider != null)
                    _Pages.Add(provider);
            }

            public IEnumerator<IPropertyPageProvider2> GetEnumerator() => _Pages.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
