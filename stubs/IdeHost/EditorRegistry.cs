// Stands for the IDE's list of editor factories (SVsRegisterEditors): packages register their editor
// factories by editor GUID, and the list keeps them until they are unregistered.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace IdeHost
{
    public class EditorRegistry : IVsRegisterEditors
    {
        readonly Dictionary<uint, KeyValuePair<Guid, IVsEditorFactory>> _Editors = new Dictionary<uint, KeyValuePair<Guid, IVsEditorFactory>>();
        uint _NextCookie = 1;

        public int RegisterEditor(ref Guid rguidEditor, IVsEditorFactory pVsPF, out uint pdwCookie)
        {
            pdwCookie = _NextCookie++;
            _Editors[pdwCookie] = new KeyValuePair<Guid, IVsEditorFactory>(rguidEditor, pVsPF);
            return VSConstants.S_OK;
        }

        public int UnregisterEditor(uint dwCookie) => _Editors.Remove(dwCookie) ? VSConstants.S_OK : VSConstants.E_INVALIDARG;
    }
}
