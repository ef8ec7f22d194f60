// Stands for the IDE's selection monitor (SVsShellMonitorSelection): it hands out a cookie for each
// UI context GUID, keeps which contexts are active and tells the advised selection sinks when one
// changes. The host shows no windows, so nothing is ever selected and there is no startup project.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace IdeHost
{
    public class MonitorSelection : IVsMonitorSelection
    {
        readonly Dictionary<Guid, uint> _Cookies = new Dictionary<Guid, uint>();
        readonly HashSet<uint> _Active = new HashSet<uint>();
        readonly Dictionary<uint, IVsSelectionEvents> _Sinks = new Dictionary<uint, IVsSelectionEvents>();
        uint _NextSink = 1;

        public int AdviseSelectionEvents(IVsSelectionEvents pSink, out uint pdwCookie)
        {
            pdwCookie = _NextSink++;
            _Sinks[pdwCookie] = pSink;
            return VSConstants.S_OK;
        }

        public int UnadviseSelectionEvents(uint dwCookie)
        {
            _Sinks.Remove(dwCookie);
            return VSConstants.S_OK;
        }

        public int GetCmdUIContextCookie(ref Guid rguidCmdUI, out uint pdwCmdUICookie)
        {
            if (!_Cookies.TryGetValue(rguidCmdUI, out pdwCmdUICookie))
                _Cookies[rguidCmdUI] = pdwCmdUICookie = (uint)_Cookies.Count + 1;
            return VSConstants.S_OK;
        }

        public int IsCmdUIContextActive(uint dwCmdUICookie, out int pfActive)
        {
            pfActive = _Active.Contains(dwCmdUICookie) ? 1 : 0;
            return VSConstants.S_OK;
        }

        public int SetCmdUIContext(uint dwCmdUICookie, int fActive)
        {
            if ((fActive != 0 ? _Active.Add(dwCmdUICookie) : _Active.Remove(dwCmdUICookie)))
                foreach (var sink in new List<IVsSelectionEvents>(_Sinks.Values))
                    sink.OnCmdUIContextChanged(dwCmdUICookie, fActive);
            return VSConstants.S_OK;
        }

        public int GetCurrentElementValue(uint elementid, out object pvarValue)
        {
            pvarValue = null;
            return VSConstants.S_OK;
        }

        public int GetCurrentSelection(out IntPtr ppHier, out uint pitemid, out IVsMultiItemSelect ppMIS, out IntPtr ppSC)
        {
            ppHier = IntPtr.Zero;
            ppSC = IntPtr.Zero;
            ppMIS = null;
            pitemid = VSConstants.VSITEMID_NIL;
            return VSConstants.S_OK;
        }
    }
}
