/*
 * Starts the program by passing the command-line arguments unchanged to EntryPoint.Main, with the
 * main thread marked single-threaded apartment as Windows Forms requires.
 */
using System;
using System.Windows.Forms;

namespace VisualGDB
{
    class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            EntryPoint.Main(args);
        }

        class TestHost : VisualGDBHost.CommandLineHost
        {
            /// <summary>
            /// Each TestHost gets its own team settings engine, built once when the host is
            /// constructed, with the constructor flag set to true.
            /// </summary>
            public override VisualGDB.Backend.TeamSettings.TeamSettingsEngine TeamSettingsEngine { get; } = new Backend.TeamSettings.TeamSettingsEngine(true);
        }
    }
}
