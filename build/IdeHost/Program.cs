using System;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB.VSPackage;

namespace IdeHost
{
    /// <summary>
    /// The example IDE host: creates the add-in's package, sites it with the IDE services of
    /// stubs/IdeHost (IVsPackage.SetSite, which initializes it), and invokes a command of the
    /// package's command group through the package's own command service, as the IDE does when a
    /// menu item is clicked. IdeHost.exe &lt;command id or name&gt;. Exit code: 0 the command ran,
    /// 2 a wrong argument, 3 the package did not initialize, 4 no handler has the command.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            CommandGroupId command;
            if (args.Length != 1 || !Enum.TryParse(args[0], out command))
            {
                Console.Error.WriteLine("usage: IdeHost.exe <command id or name>");
                return 2;
            }
            AppDomain.CurrentDomain.AssemblyResolve += ResolveStandIn;
            // The IDE's process ends with its main window, whatever threads the package started.
            Environment.Exit(Run(command));
            return 0;
        }

        // WPF assemblies that Mono lacks are taken from the stand-ins in the IdeHost folder beside
        // this program (stubs/IdeHost/Wpf), for this process only.
        static System.Reflection.Assembly ResolveStandIn(object sender, ResolveEventArgs e)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IdeHost", new System.Reflection.AssemblyName(e.Name).Name + ".dll");
            return File.Exists(path) ? System.Reflection.Assembly.LoadFrom(path) : null;
        }

        static int Run(CommandGroupId command)
        {
            var ide = new IdeServiceProvider();
            ide.Add(typeof(SVsActivityLog), new ActivityLog());
            ide.Add(typeof(SVsShellMonitorSelection), new MonitorSelection());
            var package = new VisualKernelPackage();
            try
            {
                ((IVsPackage)package).SetSite(ide);
            }
            catch (Exception ex)
            {
                // Where the package's start stopped: the exception and the package's own frames.
                Console.WriteLine("package: initialization stopped: " + ex.GetType().Name + ": " + ex.Message);
                foreach (var line in ex.StackTrace.Split('\n').Where(l => l.Contains("VisualGDB") || l.Contains("Package")))
                    Console.WriteLine("package: " + line.Trim());
            }
            Console.WriteLine("package: initialized: " + package.Initialized);

            var commands = (IMenuCommandService)((IServiceProvider)package).GetService(typeof(IMenuCommandService));
            var id = new CommandID(typeof(CommandGroupId).GUID, (int)command);
            if (commands == null || !commands.GlobalInvoke(id))
            {
                Console.WriteLine("command " + (int)command + ": no handler is registered");
                return package.Initialized ? 4 : 3;
            }
            Console.WriteLine("command " + (int)command + ": invoked");
            return 0;
        }
    }
}
