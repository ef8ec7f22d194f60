/*
 * Provides the data and icon for a diagram of how the Visual Studio, build and debug machines
 * connect. DebugLayout chooses up to three ComputerContext boxes and up to two ConnectionContext
 * links, based on which remote hosts are valid or on a Linux-subsystem flag. DebugLayoutVisualizer
 * exposes that layout through its Layout dependency property and loads a 32-pixel Visual Studio
 * icon once in its constructor. LoadVisualStudioIcon separately extracts the current process's
 * icon through GetModuleFileName and scales it to a requested square size.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ZalmeZa.Commands;
using VisualGDB.WPF.Wizards.Embedded;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Windows.Interop;

namespace VisualGDB.WPF.Wizards
{
    /// <summary>
    /// Interaction logic for DebugLayoutVisualizer.xaml
    /// </summary>
    public partial class DebugLayoutVisualizer : UserControl
    {
        public DebugLayoutVisualizer()
        {
            InitializeComponent();
            VisualStudioIcon = EmbeddedProjectTypePage.GetVSIcon(32);
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int GetModuleFileName(IntPtr hModule, [Out] System.Text.StringBuilder lpFilename, int nSize);

        public static System.Drawing.Image LoadVisualStudioIcon(int requiredWidth)
        {
            try
            {
                var procPath = new System.Text.StringBuilder(1024);
                // With a null module handle the call returns the path of the current process's
                // executable. Its return value is the number of characters copied, so setting
                // Length trims the unused part of the buffer.
                procPath.Length = GetModuleFileName(IntPtr.Zero, procPath, procPath.Capacity);
                Icon mainIcon = Icon.ExtractAssociatedIcon(procPath.ToString());
                var img = mainIcon.ToBitmap();
                // An icon that already has the requested width is returned as is. Otherwise it is
                // redrawn into a new square 32-bit ARGB bitmap, for example 48 by 48 for a width
                // of 48.
                if (img.Width == requiredWidth)
                    return img;

                img = new Bitmap(requiredWidth, requiredWidth, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                using (var g = Graphics.FromImage(img))
                {
                    g.DrawIcon(mainIcon, new System.Drawing.Rectangle(0, 0, requiredWidth, requiredWidth));
                }

                return img;
            }
            catch
            {
            }
            // Any failure while locating, extracting or drawing the icon ends here and yields
            // null.
            return null;
        }

        public DebugLayout Layout
        {
            get { return (DebugLayout)GetValue(LayoutProperty); }
            set { SetValue(LayoutProperty, value); }
        }

        public static readonly DependencyProperty LayoutProperty = DependencyProperty.Register("Layout", typeof(DebugLayout), typeof(DebugLayoutVisualizer), new PropertyMetadata(null));

        public BitmapImage VisualStudioIcon { get; }
    }

    public class DebugLayout
    {
        public ComputerContext LeftComputer { get; }
        public ComputerContext RightComputer { get; }
        public ComputerContext MiddleComputer { get; }

        public ConnectionContext Connection1 { get; }
        public ConnectionContext Connection2 { get; }

        /// <summary>
        /// Chooses the layout from which hosts are valid. Both hosts give three machines (local
        /// Windows, build host, deploy host) joined first by SSH and then by gdbserver. Only a
        /// build host gives two machines, where the remote both builds and debugs over SSH. Only a
        /// deploy host makes the local machine the builder, linked to the remote by gdbserver. With
        /// neither host valid, every property stays null. bothSSHAndGDBServer adds the other
        /// protocol as the first link's bottom label.
        /// </summary>
        public DebugLayout(RemoteHostSettings buildHost, RemoteHostSettings deployHost, bool bothSSHAndGDBServer = false)
        {
            var hasBuildHost = RemoteHostSettings.IsValid(buildHost);
            var hasDeployHost = RemoteHostSettings.IsValid(deployHost);
            if (hasBuildHost && hasDeployHost)
            {
                LeftComputer = new ComputerContext(Environment.MachineName, ComputerRole.VisualStudio, ComputerOS.Windows);
                MiddleComputer = new ComputerContext(buildHost.UserFriendlyHostName, ComputerRole.Build, ComputerOS.Linux);
                RightComputer = new ComputerContext(deployHost.UserFriendlyHostName, ComputerRole.Debug, ComputerOS.Linux);
                Connection1 = new ConnectionContext("SSH", bothSSHAndGDBServer ? "gdbserver" : null);
                Connection2 = new ConnectionContext("gdbserver", null);
            }
            else if (hasBuildHost)
            {
                LeftComputer = new ComputerContext(Environment.MachineName, ComputerRole.VisualStudio, ComputerOS.Windows);
                MiddleComputer = new ComputerContext(buildHost.UserFriendlyHostName, ComputerRole.BuildAndDebug, ComputerOS.Linux);
                Connection1 = new ConnectionContext("SSH", bothSSHAndGDBServer ? "gdbserver" : null);
            }
            else if (hasDeployHost)
            {
                LeftComputer = new ComputerContext(Environment.MachineName, ComputerRole.Build, ComputerOS.Windows);
                MiddleComputer = new ComputerContext(deployHost.UserFriendlyHostName, ComputerRole.Debug, ComputerOS.Linux);
                Connection1 = new ConnectionContext("gdbserver", bothSSHAndGDBServer ? "SSH" : null);
            }
        }

        /// <summary>
        /// With useLXSS the local Windows machine builds and the Linux subsystem debugs over one
        /// LXSS link; with false every property stays null.
        /// </summary>
        public DebugLayout(bool useLXSS)
        {
            if (useLXSS)
            {
                LeftComputer = new ComputerContext(Environment.MachineName, ComputerRole.Build, ComputerOS.Windows);
                MiddleComputer = new ComputerContext("Linux Subsystem", ComputerRole.Debug, ComputerOS.Linux);
                Connection1 = new ConnectionContext("LXSS");
            }
        }

        public class ComputerContext
        {
            public ComputerContext(string name, ComputerRole role, ComputerOS os)
            {
                Title = name;
                Role = role;
                OS = os;
            }

            public string Title { get; }
            public ComputerRole Role { get; }
            public ComputerOS OS { get; }
        }

        public class ConnectionContext
        {
            public string TopLabel { get; }
            public string BottomLabel { get; }

            /// <summary>
            /// The bottom label is optional and stays null unless a second protocol is given.
            /// </summary>
            public ConnectionContext(string top, string bottom = null)
            {
                TopLabel = top;
                BottomLabel = bottom;
            }
        }

        public enum ComputerOS
        {
            Windows,
            Linux
        }

        public enum ComputerRole
        {
            VisualStudio,
            Build,
            Debug,
            BuildAndDebug,
        }
    }
}
