// Stands for the IDE's OLE component manager (SOleComponentManager), with which components register
// for idle time: it keeps the registered components by their ids. The host runs no message loop,
// so it has no idle time, state or message loop to give (those calls answer FALSE).
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.OLE.Interop;

namespace IdeHost
{
    public class OleComponentManager : IOleComponentManager
    {
        /// <summary>
        /// Components are only stored here and never called; the IDE's manager calls registered
        /// components back during idle time and message processing.
        /// </summary>
        readonly Dictionary<uint, IOleComponent> _Components = new Dictionary<uint, IOleComponent>();
        uint _NextId = 1;

        public int FRegisterComponent(IOleComponent piComponent, OLECRINFO[] pcrinfo, out uint pdwComponentID)
        {
            pdwComponentID = _NextId++;
            _Components[pdwComponentID] = piComponent;
            return 1;
        }

        public int FRevokeComponent(uint dwComponentID) => _Components.Remove(dwComponentID) ? 1 : 0;

        /// <summary>
        /// The new registration info in pcrinfo is ignored, unlike the IDE's manager, which applies
        /// it; only the id is checked.
        /// </summary>
        public int FUpdateComponentRegistration(uint dwComponentID, OLECRINFO[] pcrinfo) => _Components.ContainsKey(dwComponentID) ? 1 : 0;
        public int FOnComponentActivate(uint dwComponentID) => 0;
        public int FSetTrackingComponent(uint dwComponentID, int fTrack) => 0;
        public void OnComponentEnterState(uint dwComponentID, uint uStateID, uint uContext, uint cpicmExclude, IOleComponentManager[] rgpicmExclude, uint dwReserved) { }
        public int FOnComponentExitState(uint dwComponentID, uint uStateID, uint uContext, uint cpicmExclude, IOleComponentManager[] rgpicmExclude) => 0;
        public int FInState(uint uStateID, IntPtr pvoid) => 0;
        public int FContinueIdle() => 0;
        public int FPushMessageLoop(uint dwComponentID, uint uReason, IntPtr pvLoopData) => 0;
        public int FReserved1(uint dwReserved, uint message, IntPtr wParam, IntPtr lParam) => 0;

        public int FCreateSubComponentManager(object piunkOuter, object piunkServProv, ref Guid riid, out IntPtr ppvObj)
        {
            ppvObj = IntPtr.Zero;
            return 0;
        }

        public int FGetParentComponentManager(out IOleComponentManager ppicm)
        {
            ppicm = null;
            return 0;
        }

        public int FGetActiveComponent(uint dwgac, out IOleComponent ppic, OLECRINFO[] pcrinfo, uint dwReserved)
        {
            ppic = null;
            return 0;
        }

        public void QueryService(ref Guid guidService, ref Guid iid, out IntPtr ppvObj)
        {
            ppvObj = IntPtr.Zero;
        }
    }
}
