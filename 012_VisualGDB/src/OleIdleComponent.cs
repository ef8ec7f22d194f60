/*
 * Registers with the OLE component manager for idle time and passes each idle call on to the
 * registered language service providers. Providers are stored by type under a lock. FDoIdle and
 * ResetFontColorCaches each work on a snapshot taken under that lock, so registration may happen
 * from another thread while they run. Dispose revokes the registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OleInterop = Microsoft.VisualStudio.OLE.Interop;
using System.Runtime.InteropServices;
using EnvDTE;
using VisualGDB.VSPackage;

class OleIdleComponent : OleInterop.IOleComponent, IDisposable
{
    uint regID;
    OleInterop.IOleComponentManager _ComponentManager;

    public OleIdleComponent(OleInterop.IOleComponentManager cm)
    {
        _ComponentManager = cm;
        var rgcrinfo = new OleInterop.OLECRINFO[1];
        rgcrinfo[0].cbSize = (uint)Marshal.SizeOf(typeof(OleInterop.OLECRINFO));
        // Requests both ordinary and periodic idle callbacks, with a 1000 ms periodic interval.
        rgcrinfo[0].grfcrf = (uint)OleInterop._OLECRF.olecrfNeedIdleTime | (uint)OleInterop._OLECRF.olecrfNeedPeriodicIdleTime;
        rgcrinfo[0].grfcadvf = (uint)OleInterop._OLECADVF.olecadvfModal | (uint)OleInterop._OLECADVF.olecadvfRedrawOff | (uint)OleInterop._OLECADVF.olecadvfWarningsOff;
        rgcrinfo[0].uIdleTimeInterval = 1000;
        // If no ID comes back, regID stays 0, which Dispose treats as nothing to revoke.
        int hr = cm.FRegisterComponent(this, rgcrinfo, out regID);
    }

    Dictionary<Type, LanguageServiceProvider> _ProvidersByType = new Dictionary<Type, LanguageServiceProvider>();
    public void RegisterLanguageService(LanguageServiceProvider provider)
    {
        lock (_ProvidersByType)
        {
            // Keyed by the runtime type of g1()'s result, so a second provider whose g1() has the
            // same type replaces the first.
            _ProvidersByType[provider.g1().GetType()] = provider;
        }
    }

    public void Dispose()
    {
        if (regID != 0 && _ComponentManager != null)
        {
            _ComponentManager.FRevokeComponent(regID);
            // Zeroing regID makes repeated Dispose calls do nothing.
            regID = 0;
        }
    }

    public int FContinueMessageLoop(uint uReason, IntPtr pvLoopData, OleInterop.MSG[] pMsgPeeked)
    {
        return 1;
    }

    public int FDoIdle(uint grfidlef)
    {
        LanguageServiceProvider[] providers;

        lock (_ProvidersByType)
        {
            providers = new List<LanguageServiceProvider>(_ProvidersByType.Values).ToArray();
        }

        if (providers.Length == 0)
            return 0;

        // The periodic bit from the manager is passed on so providers can tell periodic callbacks
        // from ordinary ones.
        bool periodic = (grfidlef & (uint)OleInterop._OLEIDLEF.oleidlefPeriodic) != 0;

        foreach (var s in providers)
        {
            try
            {
                s.OnIdle(periodic);
            }
            catch (Exception ex)
            {
                // Only the first exception from any provider is reported. Later ones are
                // swallowed, so one failing provider neither stops the others nor floods reports.
                if (!_HasReportedExceptions)
                {
                    _HasReportedExceptions = true;
                    ErrorReporter2.y(ex);
                }
            }
        }
        return 0;
    }
    bool _HasReportedExceptions;

    public int FPreTranslateMessage(OleInterop.MSG[] pMsg)
    {
        return 0;
    }

    public int FQueryTerminate(int fPromptUser)
    {
        return 1;
    }

    public int FReserved1(uint dwReserved, uint message, IntPtr wParam, IntPtr lParam)
    {
        return 1;
    }


    public IntPtr HwndGetWindow(uint dwWhich, uint dwReserved)
    {
        return IntPtr.Zero;
    }

    public void OnActivationChange(OleInterop.IOleComponent pic, int fSameComponent, OleInterop.OLECRINFO[] pcrinfo, int fHostIsActivating, OleInterop.OLECHOSTINFO[] pchostinfo, uint dwReserved)
    {
    }

    public void OnAppActivate(int fActive, uint dwOtherThreadID)
    {
    }

    public void OnEnterState(uint uStateID, int fEnter)
    {
    }

    public void OnLoseActivation()
    {
    }

    public void Terminate()
    {
    }

    public void ResetFontColorCaches(DTE dte, VisualGDBPackageCommon package)
    {
        LanguageServiceProvider[] providers;
        lock (_ProvidersByType)
        {
            providers = _ProvidersByType.Values.ToArray();
        }
        FontColorCacheResetter.ResetCacheIfKeywordColorChanged(dte, package, providers);
    }
}
