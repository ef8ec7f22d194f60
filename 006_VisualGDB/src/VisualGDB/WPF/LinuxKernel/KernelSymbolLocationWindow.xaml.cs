/*
 * Lets the user pick where kernel symbol and source caches live for one host: a fixed recommended
 * path or a custom one. The window creates a ControllerImpl and uses it as its data context. The
 * controller loads the directory already stored in KernelReleaseStore. When OK is pressed,
 * OKClicked checks the choice, creates the directory locally or on the remote host, and writes it
 * back to the store. ProvideKernelCacheDirectory returns the stored directory and shows this
 * window first only when nothing is stored yet.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.IO;
using ZalmeZa.Commands;
using VelmeNex.WPF.FilesAndLists;
using MeldeTia.Tools;
using VelmeNex.WPF;
using System.Runtime.CompilerServices;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.WPF;
using VisualGDBExtensibility;
using Environment = System.Environment;

namespace VisualGDB.WPF.LinuxKernel
{
    public partial class KernelSymbolLocationWindow : Window
    {
        /// <summary>
        /// View model for the window; each setter raises PropertyChanged so bindings see changes
        /// made from code as well as from the UI.
        /// </summary>
        public class ControllerImpl : INotifyPropertyChanged
        {
            public string MachineName { get; }
            public string RecommendedDirectory { get; }

            bool _UseRecommendedDirectory;
            string _CustomDirectory;
            RemoteHostSettings _RemoteHost;
            /// <summary>
            /// Directory stored when the window opened, compared in OKClicked against the final
            /// choice to decide whether to warn about cached files left behind.
            /// </summary>
            string _OriginalDirectory;

            public bool UseRecommendedDirectory
            {
                get => _UseRecommendedDirectory;
                set
                {
                    _UseRecommendedDirectory = value;
                    OnPropertyChanged(nameof(UseRecommendedDirectory));
                }
            }

            public string CustomDirectory
            {
                get => _CustomDirectory;
                set
                {
                    _CustomDirectory = value;
                    OnPropertyChanged(nameof(CustomDirectory));
                }
            }

            /// <summary>
            /// A valid remote host gets its host name and a Unix path; anything else is treated as
            /// this computer with a Windows path.
            /// </summary>
            public ControllerImpl(RemoteHostSettings remoteHost)
            {
                if (RemoteHostSettings.IsValid(remoteHost))
                {
                    MachineName = remoteHost.HostName;
                    RecommendedDirectory = "/opt/KernelCache";
                }
                else
                {
                    MachineName = "this computer";
                    RecommendedDirectory = "c:\\KernelCache";
                }

                _RemoteHost = remoteHost;
                // OKClicked saves under the same host-name key, so the read here and the write
                // there refer to the same entry.
                _OriginalDirectory = KernelReleaseStore.GetKernelCacheDirectory(remoteHost?.HostName);

                // An empty stored value or the recommended path selects the recommended option;
                // any other value becomes the custom path, e.g. "/data/k" gives
                // UseRecommendedDirectory false and CustomDirectory "/data/k".
                if ((_OriginalDirectory == RecommendedDirectory) || string.IsNullOrEmpty(_OriginalDirectory))
                    UseRecommendedDirectory = true;
                else
                {
                    UseRecommendedDirectory = false;
                    CustomDirectory = _OriginalDirectory;
                }

            }

            public event PropertyChangedEventHandler PropertyChanged;
            void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }

            /// <summary>
            /// CustomDirectory stays null when nothing was stored and the user never typed a path,
            /// which OKClicked rejects as empty.
            /// </summary>
            public string EffectiveDirectory => UseRecommendedDirectory ? RecommendedDirectory : CustomDirectory;

            /// <summary>
            /// Wraps the value in double quotes and backslash-escapes the characters still special
            /// inside them in a POSIX shell. Backslashes are escaped first so the escapes added
            /// later are not doubled, e.g. a$b becomes "a\$b".
            /// </summary>
            static string QuoteForShell(string value)
            {
                return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`") + "\"";
            }

            /// <summary>
            /// Setting e.Cancel keeps the dialog open. Steps run in order: reject an empty path,
            /// confirm a change, create the directory, and store it only if every earlier step
            /// passed.
            /// </summary>
            internal void OKClicked(OKCancelBar.CancellableEventArgs e)
            {
                if (string.IsNullOrEmpty(EffectiveDirectory))
                {
                    e.Cancel = true;
                    MessageDialogs.ShowError("Please select a valid directory", new object[0]);
                    return;
                }

                // No warning on first setup, since an empty original means no files were cached
                // yet.
                if ((EffectiveDirectory != _OriginalDirectory) && !string.IsNullOrEmpty(_OriginalDirectory))
                    if (!MessageDialogs.AskWarning("Warning: you are changing the kernel symbol directory. Old symbol/source files stored in {0} will not be recognized until you move them to {1}. Do you want to continue?", new object[] { _OriginalDirectory, EffectiveDirectory }))
                    {
                        e.Cancel = true;
                        return;
                    }

                var dir = EffectiveDirectory;
                if (RemoteHostSettings.IsValid(_RemoteHost))
                {
                    using (var p = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(_RemoteHost, AccessFlags8.None, null))
                    {
                        string quotedDir = QuoteForShell(dir);
                        // The result of mkdir is ignored; the following test -d decides, which
                        // also accepts a directory that already existed.
                        p.Succeeds("mkdir", $"-p {quotedDir}", null, null, null, -1, CommandFlags.None);
                        if (!p.Succeeds("test", $"-d {quotedDir}", null, null, null, -1, CommandFlags.None))
                        {
                            if (!MessageDialogs.AskWarning("Cannot create {0} on {1}. Do you want to try creating it using sudo?", new object[] { dir, _RemoteHost.HostName }))
                            {
                                e.Cancel = true;
                                return;
                            }

                            // Retries with sudo, then chmod 777 so later commands run without sudo
                            // can write into the directory.
                            p.Succeeds("mkdir", $"-p {quotedDir}", null, null, null, -1, CommandFlags.EnableTerminalEmulation | CommandFlags.UseSUDO);
                            p.Succeeds("chmod", $"777 {quotedDir}", null, null, null, -1, CommandFlags.EnableTerminalEmulation | CommandFlags.UseSUDO);

                            // Only this final check decides; failures of the sudo commands
                            // themselves are not inspected.
                            if (!p.Succeeds("test", $"-d {quotedDir}", null, null, null, -1, CommandFlags.None))
                            {
                                MessageDialogs.ShowError("Cannot create cache directory", new object[0]);
                                e.Cancel = true;
                                return;
                            }
                        }
                    }
                }
                else
                {
                    try
                    {
                        // Any exception from creating a local directory is shown to the user and
                        // keeps the dialog open.
                        if (!Directory.Exists(dir))
                            Directory.CreateDirectory(dir);
                    }
                    catch (Exception ex)
                    {
                        MessageDialogs.HandleException(ex);
                        e.Cancel = true;
                        return;
                    }

                }


                // Reached only once the directory exists or was created.
                KernelReleaseStore.SetKernelCacheDirectory(_RemoteHost?.HostName, EffectiveDirectory);
            }
        }

        public KernelSymbolLocationWindow(RemoteHostSettings remoteHost)
        {
            this.InitializeComponent();
            AdvancedMessageBox.FixWindowParent(this);

            // For a remote host, the window's resources get a remote file-system accessor under
            // the default accessor key, so lookups of that key inside the window find it.
            if (RemoteHostSettings.IsValid(remoteHost))
                Resources.Add(ModelTransformerKeys.DefaultFSAccessor, new RemoteFSAccessor(remoteHost));

            DataContext = Controller = new ControllerImpl(remoteHost);
        }

        public ControllerImpl Controller { get; }

        private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
        {
            Controller.OKClicked(e);
        }

        /// <summary>
        /// Re-reads the store after the dialog closes, so a cancelled dialog leaves the value as it
        /// was before.
        /// </summary>
        public static string ProvideKernelCacheDirectory(RemoteHostSettings gdbHost)
        {
            RemoteHostSettings.ExtractHostName(gdbHost, out var hostName);
            string dir = KernelReleaseStore.GetKernelCacheDirectory(hostName);
            if (string.IsNullOrEmpty(dir))
            {
                HostHelpers.ShowWindowDialog(new KernelSymbolLocationWindow(gdbHost));
                dir = KernelReleaseStore.GetKernelCacheDirectory(hostName);
            }

            return dir.NullIfEmpty();
        }
    }
}
