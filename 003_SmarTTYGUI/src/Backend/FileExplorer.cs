/*
 * Keeps a filtered listing of the terminal's remote working directory for a bound view. When the
 * terminal reports a new directory, the panel becomes active or a refresh is asked for,
 * ProvideFileList starts a ListOperation, which runs a listing command on a new SSH command
 * channel and buffers its output. When that channel closes, a background thread parses and sorts
 * the entries and passes them to ProcessListResult. ProcessListResult stores the result and
 * rebuilds FilteredItems, or starts another listing if the directory changed in the meantime.
 * _PendingListLock guards the pending operation and the last result, which both sides share.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;

namespace SmarTTY.GUI.Backend
{
    public class FileExplorer : INotifyPropertyChanged, ICloseableElement, IDisposable
    {
        /// <summary>
        /// Source of the working directory, the SSH session and directory changes.
        /// </summary>
        private SmartTerminal _Control;


        public FileExplorer(SmartTerminal vtc)
        {
            _Control = vtc;
            _Control.WorkingDirectoryChanged += _Control_WorkingDirectoryChanged;
            // Only records the starting directory; nothing is listed until the panel is activated
            // or the directory changes.
            _WorkingDirectory = vtc.WorkingDirectory;
        }

        public void GoToDirectory(string name)
        {
            try
            {
                _Control.ChangeDirectory(name);
                // Resets the filter, and its setter rebuilds FilteredItems from whatever result is
                // currently stored.
                Filter = "";
            }
            catch (Exception ex)
            {
                MessageBoxes.Exception(ex);
            }
        }

        /// <summary>
        /// Carries either Result or Exception; Directory is always set so a finished listing can be
        /// checked against the current directory.
        /// </summary>
        private class ListResult
        {
            public string Directory;
            public SSHClient.FileAttributes[] Result;
            public Exception Exception;
        }

        private object _PendingListLock = new object();

        /// <summary>
        /// Runs on the listing thread; for example, a listing of /home that finishes after the user
        /// moved to /tmp is stored but is not current, so ProvideFileList sees /home != /tmp and
        /// starts a listing of /tmp.
        /// </summary>
        private void ProcessListResult(ListResult listResult)
        {
            bool isCurrent;
            lock (_PendingListLock)
            {
                // Clearing the pending operation here lets the next ProvideFileList call start a
                // new one.
                _PendingList = null;
                isCurrent = listResult?.Directory == _WorkingDirectory;
                // A failed listing is stored too; its null Result makes FilteredItems null.
                _LastListResult = listResult;
            }

            if (isCurrent)
            {
                ProgressText = null;
                UpdateFilteredItems();
            }
            else
            {
                ProvideFileList();
            }

            ProgressText = null;
        }

        class ListOperation : IDisposable
        {
            /// <summary>
            /// Bytes are only collected here and decoded once the channel closes, so a UTF-8
            /// character split across chunks is still decoded whole.
            /// </summary>
            private void Channel_ChannelDataReceived(object sender, byte[] data, int offset, int length, int streamID)
            {
                _AllData.AddRange(data.Skip(offset).Take(length));
            }

            /// <summary>
            /// Orders directories before files, puts ".." first, then names without a leading dot
            /// before dotted ones, then compares with the invariant culture; for example,
            /// directories "..", "src" and files ".bashrc", "a.txt" sort as "..", "src", "a.txt",
            /// ".bashrc".
            /// </summary>
            private static int FileEntryComparer(SSHClient.FileAttributes x, SSHClient.FileAttributes y)
            {
                if (x.IsDirectory != y.IsDirectory)
                    return x.IsDirectory ? -1 : 1;

                // Must come before the dot test, because ".." itself starts with a dot.
                if (x.Name == ".." || y.Name == "..")
                {
                    if (x.Name != y.Name)
                        return x.Name == ".." ? -1 : 1;
                }

                var xDot = x.Name.StartsWith(".");
                var yDot = y.Name.StartsWith(".");
                if (xDot != yDot)
                    return xDot ? 1 : -1;

                return StringComparer.InvariantCulture.Compare(x.Name, y.Name);
            }

            public readonly SshConnectionWorker Session;
            private SSH.Channel _Channel;
            private string _Directory;
            private FileExplorer _Explorer;

            private System.Collections.Generic.List<byte> _AllData = new System.Collections.Generic.List<byte>();

            public ListOperation(string directory, SshConnectionWorker session, FileExplorer explorer)
            {
                Session = session;
                _Directory = directory;
                _Explorer = explorer;
            }

            public void Start()
            {
                var command = FileAttributeUtility.GenerateLSCommand(_Directory, true, false, false);
                var channel = Session.OpenCommandExecutionChannel(command);
                _Channel = channel;
                // Handlers are attached before connecting so that no output or close notification
                // is missed.
                channel.ChannelDataReceived += Channel_ChannelDataReceived;
                channel.ChannelClosed += Channel_ChannelClosed;
                channel.ConnectChannel(true);
            }

            private void Channel_ChannelClosed(object sender)
            {
	            // Parsing and result handling run on a new thread instead of inside the channel's
	            // close callback.
	            var thread = new Thread(() =>
	            {
		            try
		            {
			            _Channel.Dispose();
		            }
		            catch
		            {
		            }
		            
		            try
		            {
			            // Lines whose parse yields no name are dropped, "." is always dropped, and
			            // ".." is dropped only at the root "/".
			            var fileAttributes = Encoding.UTF8.GetString(_AllData.ToArray()).Split('\n')
				            .Select(FileAttributeUtility.Parse)
				            .Where(e => e.Name != null && e.Name != "." && (_Directory != "/" || e.Name != ".."))
				            .ToList();
			            fileAttributes.Sort(FileEntryComparer);

			            _Explorer.ProcessListResult(new ListResult
			            {
				            Result = fileAttributes.ToArray(),
				            Directory = _Directory
			            });
		            }
		            catch (Exception ex)
		            {
			            // A parse failure still reports back, so the pending operation is cleared
			            // and the progress text reset.
			            _Explorer.ProcessListResult(new ListResult
			            {
				            Exception = ex,
				            Directory = _Directory
			            });
		            }
	            });
	            
	            thread.Start();
            }

            public void Dispose()
            {
                _Channel.Dispose();
            }
        }

        public string Title => "File List";

        /// <summary>
        /// View model row for one entry, holding its absolute path for navigation.
        /// </summary>
        public class ItemWrapper
        {
            public readonly SSHClient.FileAttributes Entry;
            public readonly string FullPath;

            public ItemWrapper(SSHClient.FileAttributes item, string baseDir)
            {
                Entry = item;
                // UpdateFilteredItems passes the working directory current at the time of
                // filtering.
                FullPath = FileAttributeUtility.JoinPath(baseDir, Entry.Name);
            }

            public string Name => Entry.Name;

            public ItemIcon Icon => Entry.IsDirectory ? ItemIcon.Folder : ItemIcon.File;

            public string Size => Entry.IsDirectory ? "<dir>" : Utils.FormatSize(Entry.Length, false);

            public override string ToString()
            {
                return Entry.Name;
            }
        }

        public enum ItemIcon
        {
            File,
            Folder,
        }

        private void UpdateFilteredItems()
        {
            var result = _LastListResult;
            // Keeps entries whose name contains the filter text regardless of case; a null or
            // empty filter keeps all, and a missing result gives null.
            FilteredItems = result?.Result?
                .Where(i => (String.IsNullOrEmpty(_Filter) || (i.Name.IndexOf(_Filter, StringComparison.InvariantCultureIgnoreCase) != -1)))
                .Select(i => new ItemWrapper(i, _WorkingDirectory))
                .ToArray();
        }

        public ItemWrapper[] FilteredItems
        {
            get => _FilteredItems;
            set
            {
                _FilteredItems = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FilteredItems)));
            }
        }

        public string Filter
        {
            get => _Filter;
            set
            {
                _Filter = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Filter)));
                UpdateFilteredItems();
            }

        }

        /// <summary>
        /// Starts at most one listing per session; failures starting it are shown in a message box,
        /// not thrown.
        /// </summary>
        private void ProvideFileList(bool forceRefresh = false)
        {
            try
            {
                ListOperation op;
                lock (_PendingListLock)
                {
                    if (!forceRefresh)
                    {
                        // Without forceRefresh, nothing happens when the stored result already
                        // matches the directory or the panel is inactive.
                        if (_LastListResult?.Directory == _WorkingDirectory || !_IsActive)
                            return;
                    }

                    // An operation pending on a different session does not block a new one.
                    if (_PendingList != null && _PendingList?.Session == _Control.Session)
                        return;

                    // Created under the lock so that two racing callers cannot both start a
                    // listing.
                    op = _PendingList = new ListOperation(_WorkingDirectory, _Control.Session, this);
                }
                ProgressText = "Loading...";

                try
                {
                    op.Start();
                }
                catch
                {
                    lock (_PendingListLock)
                    {
                        // Clears the pending slot only if no newer operation has replaced it, then
                        // rethrows to the outer handler.
                        if (_PendingList == op)
                            _PendingList = null;
                    }
                    ProgressText = null;
                    throw;
                }
            }
            catch (Exception ex)
            {
                MessageBoxes.Exception(ex);
            }
        }

        public string ProgressText
        {
            get => _ProgressText;
            set
            {
                _ProgressText = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressText)));
            }
        }

        private FileExplorer.ItemWrapper[] _FilteredItems;
        private string _Filter;
        private String _ProgressText;
        private ListOperation _PendingList;
        private string _WorkingDirectory;

        private void _Control_WorkingDirectoryChanged(string dir)
        {
            // Written without taking the lock; ProcessListResult reads it under the lock to decide
            // whether a result is current.
            _WorkingDirectory = dir;
            ProvideFileList();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsVisible
        {
            get => _IsVisible;
            set
            {
                _IsVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
            }
        }

        public Visibility MenuCommandVisibility => Visibility.Visible;

        private bool _IsVisible;
        private bool _IsActive;
        private ListResult _LastListResult;

        public bool IsActive
        {
            get => _IsActive;
            set
            {
                _IsActive = value;
                // Setting false also calls in, but the inactive check returns early unless a
                // refresh is forced.
                ProvideFileList();
            }
        }

        internal void Refresh()
        {
            // Skips the cached and inactive checks, but a listing already pending on the same
            // session still wins.
            ProvideFileList(true);
        }
        internal void Show()
        {
            IsVisible = true;
        }

        public void Close()
        {
            // Closing only hides the panel; the listing state and subscription remain.
            IsVisible = false;
        }

        public void Dispose()
        {
            // Disposes only the channel of a pending listing, if any.
            _PendingList?.Dispose();
        }
    }
}
