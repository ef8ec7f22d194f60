/*
 * Implements IPathMapper for the factory. MapPath returns the DravidorSync executable path stored
 * in the host-wide settings for an architecture. Initialize prepares the tool either on the
 * console, printing reporter messages, or through a modal installation window on the UI thread.
 */
using System;

partial class ConnectionFactory
{
    string IPathMapper.MapPath(string arch) => HostDirectoryResolver.GetSettings(arch).DravidorSyncExecutable;

    void IPathMapper.Initialize(IStatusReporter reporter)
    {
        if (IsConsoleMode)
        {
            try
            {
                Console.WriteLine("Building DravidorSync executable...");
                reporter.Subscribe(ShowMSBuildError);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw;
            }
        }
        else
        {
            HostHelpers.InvokeOnSta<bool>(delegate ()
            {
                var ss = new VisualGDB.Common_GUI.WPF.DravidorSyncInstallationWindow(reporter);
                if (HostHelpers.ShowWindowDialog(ss) == true)
                    return true;
                // Closing the window any way but OK cancels the caller's operation.
                throw new OperationCanceledException();
            }, HostHelpers.InvokeMode.DispatcherFirst);
        }
    }
}
