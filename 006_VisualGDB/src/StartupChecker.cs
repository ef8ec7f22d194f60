using System;
using System.Threading;

/// <summary>
/// Licence audit of a console process: reports, off the calling thread, why the installation is
/// not licensed. It never grants anything; the licence state stays as LicenseManager2 holds it.
/// </summary>
internal class StartupChecker
{
    public void RunAuditInBackground()
    {
        ThreadPool.QueueUserWorkItem(_ => Audit());
    }

    void Audit()
    {
        LicenseManager2 manager = LicenseManager2.Instance;
        if (!manager.IsLicensed)
            Console.Error.WriteLine(manager.LastError ?? "No licence is installed.");
    }
}
