using System;
using System.ComponentModel;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    internal partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Spans one save-and-rebuild of the page list. Pages replaced by a rebuild are followed:
        /// the page about to be selected (TargetPage) and the selected page move to their
        /// replacements, and the selection change is announced once the scope ends.
        /// </summary>
        private class EditScope : IDisposable
        {
            readonly ProjectPropertiesEditModel _Model;
            bool _SelectionReplaced;

            public EditScope(ProjectPropertiesEditModel model)
            {
                _Model = model;
            }

            /// <summary>
            /// The page the window is switching to, if any.
            /// </summary>
            public ConfigExporter TargetPage;

            /// <summary>
            /// Call around putting newPage in the place of oldPage in the page list.
            /// </summary>
            public IDisposable ReplacePage(ConfigExporter oldPage, ConfigExporter newPage)
            {
                return new Replacement(this, oldPage, newPage);
            }

            sealed class Replacement : IDisposable
            {
                EditScope _Scope;
                readonly ConfigExporter _OldPage, _NewPage;

                public Replacement(EditScope scope, ConfigExporter oldPage, ConfigExporter newPage)
                {
                    _Scope = scope;
                    _OldPage = oldPage;
                    _NewPage = newPage;
                }

                public void Dispose()
                {
                    var scope = _Scope;
                    _Scope = null;
                    if (scope == null || _OldPage == null)
                        return;
                    if (scope.TargetPage == _OldPage)
                        scope.TargetPage = _NewPage;
                    if (scope._Model.selectedPageItem == _OldPage)
                    {
                        scope._Model.selectedPageItem = _NewPage;
                        scope._SelectionReplaced = true;
                    }
                }
            }

            public void Dispose()
            {
                if (_SelectionReplaced)
                {
                    _SelectionReplaced = false;
                    _Model.SetSelectedPageItem(_Model.selectedPageItem);
                }
            }
        }
    }
}
