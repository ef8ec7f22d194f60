using System;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB.VSPackage;

namespace IdeHost
{
    /// <summary>
    /// The example IDE host: creates the add-in's package, sites it with the IDE services of
    /// stubs/IdeHost (IVsPackage.SetSite, which initializes it), and invokes a command of the
    /// package's command group through the package's own command service, as the IDE does when a
    /// menu item is clicked. IdeHost.exe &lt;command id or name&gt; [project file...];
    /// the project files are opened in the host's solution first. Exit code: 0 the command ran,
    /// 2 a wrong argument, 3 the package did not initialize, 4 no handler has the command, 5 the
    /// command failed in a way the package could not report.
    /// </summary>
    public static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            CommandGroupId command;
            if (args.Length < 1 || !Enum.TryParse(args[0], out command))
            {
                Console.Error.WriteLine("usage: IdeHost.exe <command id or name> [project file...]");
                return 2;
            }
            AppDomain.CurrentDomain.AssemblyResolve += ResolveStandIn;
            // The IDE's process ends with its main window, whatever threads the package started.
            Environment.Exit(Run(command, args.Skip(1).ToArray()));
            return 0;
        }

        // WPF assemblies that Mono lacks are taken from the stand-ins in the IdeHost folder beside
        // this program (stubs/IdeHost/Wpf), for this process only.
        static System.Reflection.Assembly ResolveStandIn(object sender, ResolveEventArgs e)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IdeHost", new System.Reflection.AssemblyName(e.Name).Name + ".dll");
            return File.Exists(path) ? System.Reflection.Assembly.LoadFrom(path) : null;
        }

        /// <summary>
        /// The IDE's services as the host serves them to the package it sites (the stand-ins of
        /// stubs/IdeHost), with the solution that opens projects.
        /// </summary>
        public static IdeServiceProvider CreateIde(Solution solution)
        {
            var ide = new IdeServiceProvider();
            ide.Add(typeof(SVsActivityLog), new ActivityLog());
            ide.Add(typeof(SVsShellMonitorSelection), new MonitorSelection());
            ide.Add(typeof(Microsoft.VisualStudio.OLE.Interop.SOleComponentManager), new OleComponentManager());
            solution.AddProjectTypesOf(typeof(VisualKernelPackage));
            ide.Add(typeof(SVsSolution), solution);
            ide.Add(typeof(SVsRegisterProjectTypes), solution);
            ide.Add(typeof(SVsRegisterEditors), new EditorRegistry());
            var documents = new RunningDocumentTable();
            ide.Add(typeof(SVsRunningDocumentTable), documents);
            ide.Add(typeof(SVsUIShellOpenDocument), new OpenDocumentService(documents));
            ide.Add(typeof(SVsUIShell), new UIShell());
            ide.Add(typeof(EnvDTE.DTE), Dte.Create());
            return ide;
        }

        // The items under an item of a project's hierarchy, at every depth.
        static int CountItems(IVsHierarchy project, uint parent)
        {
            int count = 0;
            object child;
            int hr = project.GetProperty(parent, (int)__VSHPROPID.VSHPROPID_FirstChild, out child);
            // Item ids come as int or uint; VSITEMID_NIL (-1 as int) ends a list.
            while (ErrorHandler.Succeeded(hr) && child != null && unchecked((uint)Convert.ToInt64(child)) != VSConstants.VSITEMID_NIL)
            {
                uint item = unchecked((uint)Convert.ToInt64(child));
                count += 1 + CountItems(project, item);
                hr = project.GetProperty(item, (int)__VSHPROPID.VSHPROPID_NextSibling, out child);
            }
            return count;
        }

        static int Run(CommandGroupId command, string[] projectFiles)
        {
            // The package's log (Diagnostics2) goes to the trace listeners, here the error stream.
            System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.ConsoleTraceListener(true));
            var solution = new Solution();
            var ide = CreateIde(solution);
            // No one answers dialogs here: the package reports to the console, as on a build agent.
            Environment.SetEnvironmentVariable(HostHelpers.DefaultContext.AppSettings.Common.Build.UnattendedBuildVariable, Environment.CurrentDirectory);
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

            foreach (var file in projectFiles)
            {
                try
                {
                    var project = solution.OpenProject(Path.GetFullPath(file));
                    object name;
                    ErrorHandler.ThrowOnFailure(project.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_Name, out name));
                    Console.WriteLine("solution: opened " + file + ": project " + name + ", " + CountItems(project, VSConstants.VSITEMID_ROOT) + " items");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("solution: cannot open " + file + ": " + ex.Message);
                }
            }

            var commands = (IMenuCommandService)((IServiceProvider)package).GetService(typeof(IMenuCommandService));
            var id = new CommandID(typeof(CommandGroupId).GUID, (int)command);
            bool found;
            try
            {
                found = commands != null && commands.GlobalInvoke(id);
            }
            catch (Exception ex)
            {
                // The package reports its errors in WPF dialogs, which cannot be loaded here.
                Console.WriteLine("command " + (int)command + ": failed: " + ex.GetType().Name + ": " + ex.Message);
                return 5;
            }
            if (!found)
            {
                Console.WriteLine("command " + (int)command + ": no handler is registered");
                return package.Initialized ? 4 : 3;
            }
            Console.WriteLine("command " + (int)command + ": invoked");
            return 0;
        }
    }
}
