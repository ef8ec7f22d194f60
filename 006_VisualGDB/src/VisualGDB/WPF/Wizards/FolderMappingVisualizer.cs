/*
 * Describes how a local source folder maps to a remote one, so the pair can be drawn with the
 * shared part highlighted using the CommonPartHighlight brush. MappingLayout splits each path at
 * its last separator into a prefix and a common part. Given explicit prefixes and a common
 * subpath, it also builds local and remote suffixes. Invalid input leaves the parts null and fills
 * ErrorMessage instead.
 */
using ZalmeZa.Commands;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VisualGDB.Common_GUI.WPF;

namespace VisualGDB.WPF.Wizards
{
    /// <summary>
    /// Interaction logic for FolderMappingVisualizer.xaml
    /// </summary>
    public partial class FolderMappingVisualizer : UserControl
    {
        public FolderMappingVisualizer()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty CommonPartHighlightProperty = DependencyProperty.Register("CommonPartHighlight", typeof(Brush), typeof(FolderMappingVisualizer), new PropertyMetadata(new SolidColorBrush(Color.FromArgb(64, 98, 232, 9))));
        public Brush CommonPartHighlight
        {
            get { return (Brush)GetValue(CommonPartHighlightProperty); }
            set { SetValue(CommonPartHighlightProperty, value); }
        }

        public enum MappingMode
        {
            None,
            SCP,
            SCPDirect,
            SharedWin,
            SharedLin,
            Manual
        }
        public class MappingLayout
        {
            /// <summary>
            /// Always reports this computer's name, read afresh each time the property is read.
            /// </summary>
            public string LocalMachine => Environment.MachineName;
            public string RemoteMachine { get; }
            public MappingMode Mode { get; }
            public string LocalPrefix { get; }
            public string RemotePrefix { get; }
            public string LocalCommonPart { get; }
            public string RemoteCommonPart { get; }
            public string LocalSuffix { get; }
            public string RemoteSuffix { get; }
            public string ErrorMessage { get; }

            /// <summary>
            /// Splits each path after its last slash or backslash, ignoring trailing separators.
            /// For example, "C:\src\proj\" gives prefix "C:\src\" and common part "proj\", and
            /// "/home/user/proj" gives "/home/user/" and "proj". A path with no separator yields an
            /// empty prefix and the whole path as the common part.
            /// </summary>
            public MappingLayout(RemoteHostSettings host, string localPath, string remotePath, MappingMode mapMode)
            {
                RemoteMachine = host?.HostName;
                Mode = mapMode;
                if (string.IsNullOrEmpty(localPath))
                {
                    ErrorMessage = "Unknown local source path";
                    return;
                }
                if (string.IsNullOrEmpty(remotePath))
                {
                    ErrorMessage = "Unknown remote source path";
                    return;
                }

                int slashIndexLocal = localPath.TrimEnd('\\', '/').LastIndexOfAny(new char[] { '\\', '/' }) + 1;
                int slashIndexRemote = remotePath.TrimEnd('\\', '/').LastIndexOfAny(new char[] { '\\', '/' }) + 1;
                LocalPrefix = localPath.Substring(0, slashIndexLocal);
                RemotePrefix = remotePath.Substring(0, slashIndexRemote);
                LocalCommonPart = localPath.Substring(slashIndexLocal);
                RemoteCommonPart = remotePath.Substring(slashIndexRemote);
            }

            /// <summary>
            /// Splits the prefixes the same way as the two-path constructor, then turns commonPart
            /// into suffixes. For example, "src/a" becomes remote "/src/a" and local "\src\a",
            /// while an empty commonPart leaves both suffixes empty. Any null argument sets only
            /// the error message.
            /// </summary>
            public MappingLayout(RemoteHostSettings host, string localPrefix, string remotePrefix, string commonPart, MappingMode mapMode)
            {
                RemoteMachine = host?.HostName;
                Mode = mapMode;

                if (localPrefix == null || remotePrefix == null || commonPart == null)
                {
                    ErrorMessage = "Invalid source path mapping";
                    return;
                }

                int slashIndexLocal = localPrefix.TrimEnd('\\', '/').LastIndexOfAny(new char[] { '\\', '/' }) + 1;
                int slashIndexRemote = remotePrefix.TrimEnd('\\', '/').LastIndexOfAny(new char[] { '\\', '/' }) + 1;
                LocalPrefix = localPrefix.Substring(0, slashIndexLocal);
                RemotePrefix = remotePrefix.Substring(0, slashIndexRemote);
                LocalCommonPart = localPrefix.Substring(slashIndexLocal);
                RemoteCommonPart = remotePrefix.Substring(slashIndexRemote);
                Mode = mapMode;
                if (commonPart != "")
                    commonPart = "/" + commonPart.TrimStart('/');
                LocalSuffix = commonPart.Replace('/', '\\');
                RemoteSuffix = commonPart;
            }

            /// <summary>
            /// Carries only the exception's message; a null exception leaves ErrorMessage null too.
            /// </summary>
            public MappingLayout(Exception ex)
            {
                ErrorMessage = ex?.Message;
            }
        }
    }
}
