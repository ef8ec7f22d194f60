/*
 * Wraps each SCP transfer context from the session's transfer manager in a bindable row object,
 * keeps the rows in an observable list, and backs a transfers panel that can be shown and closed.
 * Adding a transfer creates its row and shows the panel. A periodic caller runs
 * SendUpdateEventsAndGetStatistics, which makes every row re-raise change notifications for all
 * its display properties and add its numbers into one shared statistics struct. Rows whose status
 * has become DeletedByUser remove themselves during that pass. Row commands such as cancel and
 * retry go back through the controller's session and its transfer manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace SmarTTY.GUI.Backend
{
    public class SCPController : INotifyPropertyChanged, ICloseableElement
    {
        public class TransferObject : INotifyPropertyChanged
        {
            /// <summary>
            /// Gives the row access to the owning session's transfer manager, which it needs for
            /// the pause state, cancelling and retrying.
            /// </summary>
            private readonly SCPController _Controller;

            private scp.TransferManager.Context _Context;

            public TransferObject(SCPController controller, scp.TransferManager.Context ctx)
            {
                _Controller = controller;
                _Context = ctx;
            }

            public string LocalFile => _Context.LocalFile;

			public string RemoteFile => _Context.RemoteFile;

			public string Size => Utils.FormatSize(_Context.FullSize, false);

			public string TransferRate => $"{Utils.FormatSize(_Context.TransferRate, false)}B/s";

            public ImagePair Images
            {
                get
                {
					// Active transfers show a direction arrow, with a pause overlay when the whole
					// transfer manager is paused. Queued transfers show a clock overlay. Every
					// other status, including Error and DeletedByUser, shows the error image.
					switch (_Context.Status)
                    {
						case scp.TransferManager.TransferStatus.Active:
							return new ImagePair(
								_Context.Down
									? MainImageType.Down
									: MainImageType.Up,

								_Controller._Session.TransferManager.IsPaused
									? OverlayImageType.Pause
									: OverlayImageType.None);

						case scp.TransferManager.TransferStatus.Queued:
							return new ImagePair(
								_Context.Down
									? MainImageType.Down
									: MainImageType.Up,

								OverlayImageType.Clock);

						case scp.TransferManager.TransferStatus.Done:
							return new ImagePair(MainImageType.Done);

						default:
							return new ImagePair(MainImageType.Error);
					}
				}
            }

            public double Progress
            {
				get
				{
					// Gives a fraction from 0 to 1, and only while the transfer is active. For
					// example, DoneSize 250 and FullSize 1000 give 0.25.
					if (_Context.Status != scp.TransferManager.TransferStatus.Active)
						return 0;

					return (double)_Context.DoneSize / (double)_Context.FullSize;
				}
            }

            /// <summary>
            /// Rows have no per-property change tracking, so every displayed property is
            /// re-announced on each pass. The stats struct is passed by ref so that a single struct
            /// gathers totals across all rows.
            /// </summary>
            public void SendUpdateEvents(ref SCPStatistics stats)
            {
	            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LocalFile)));
	            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemoteFile)));
	            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Size)));
	            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TransferRate)));
	            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Progress)));
	            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CancelVisibility)));
	            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressVisibility)));
	            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Images)));

	            stats.TotalTransfers++;

				if (Status == scp.TransferManager.TransferStatus.Active ||
					Status == scp.TransferManager.TransferStatus.Queued)
	            {
					stats.TotalActiveOrQueuedTransfers++;
				}

	            // Size totals include rows in every status, including finished and failed ones.
	            stats.TotalSize += _Context.FullSize;
	            stats.TotalDone += _Context.DoneSize;

	            if (Status == scp.TransferManager.TransferStatus.DeletedByUser)
	            {
		            _Controller.ActiveTransfers.Remove(this);
	            }
			}

			public void SendUpdateEvents()
            {
	            // This overload is for single-row refreshes, and the statistics it gathers are
	            // thrown away.
	            var stats = default(SCPStatistics);
	            SendUpdateEvents(ref stats);
            }

            public Visibility CancelVisibility
            {
				get
				{
					switch (_Context.Status)
					{
						case scp.TransferManager.TransferStatus.Active:
						case scp.TransferManager.TransferStatus.Queued:
							return Visibility.Visible;

						default:
							return Visibility.Hidden;
					}
				}
			}

            public Visibility ProgressVisibility
			{
				get
				{
					switch (_Context.Status)
					{
						case scp.TransferManager.TransferStatus.Active:
							return Visibility.Visible;

						default:
							return Visibility.Hidden;
					}
				}
			}

			public scp.TransferManager.TransferStatus Status => _Context.Status;

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Refreshes the row straight away rather than waiting for the next periodic pass.
            /// </summary>
            public void Cancel()
            {
				_Controller._Session.TransferManager.CancelSCP(_Context);
				SendUpdateEvents();
			}

			/// <summary>
			/// Works only on failed transfers. The old context is cancelled and marked
			/// DeletedByUser, so the next update pass drops this row. The request is then issued
			/// again through the session, which adds a new row. Downloads go back into the
			/// directory of the original local file with the same open-when-done flag. Uploads go
			/// to the directory part of the remote path.
			/// </summary>
			internal void Retry()
			{
				if (_Context.Status != scp.TransferManager.TransferStatus.Error)
					return;

				_Controller._Session.TransferManager.CancelSCP(_Context);
				_Context.Status = scp.TransferManager.TransferStatus.DeletedByUser;

                if (_Context.Down)
                {
					_Controller._Session.DoDownloadFile(_Context.RemoteFile, Path.GetDirectoryName(_Context.LocalFile),
						_Context.OpenWhenDone);
				}
                else
                {
					_Controller._Session.DoUploadFile(_Context.LocalFile, _Context.RemoteFile.FullNameToPath());
                }
			}

			internal void OpenLocal()
			{
				if (_Context?.LocalFile != null)
					Process.Start(_Context?.LocalFile);
			}

			internal void OpenFolder()
			{
				if (_Context?.LocalFile != null)
					Process.Start(Path.GetDirectoryName(_Context?.LocalFile));
			}

			internal void CopyLocalPath()
			{
				try
				{
					// Any failure to reach the clipboard is swallowed, so the command simply does
					// nothing.
					Clipboard.SetText(_Context.LocalFile);
				}
				catch
				{
					// ignored
				}
			}
		}
        public enum MainImageType
        {
	        None,
	        Up,
	        Down,
	        Done,
	        Error
        }

        public enum OverlayImageType
        {
	        None,
	        Clock,
	        Pause
        }

        public readonly struct ImagePair
        {
	        public MainImageType Main { get; }
	        public OverlayImageType Overlay { get; }

	        /// <summary>
	        /// If no overlay is given, it defaults to none.
	        /// </summary>
	        public ImagePair(MainImageType main, OverlayImageType overlay = OverlayImageType.None)
	        {
		        Main = main;
		        Overlay = overlay;
	        }
        }

        /// <summary>
        /// This is a mutable struct that starts zeroed through default and is filled by ref across
        /// all rows.
        /// </summary>
        public struct SCPStatistics
        {
            public long TotalSize;
            public long TotalDone;
            public int TotalTransfers;
            public int TotalActiveOrQueuedTransfers;
        }

		public string Title => "SCP Transfers";

        public ObservableCollection<TransferObject> ActiveTransfers { get; } = new ObservableCollection<TransferObject>();

        private SessionWrapper _Session;
        private bool _IsVisible;

        public SCPController(SessionWrapper sessionWrapper)
        {
            _Session = sessionWrapper;
        }

		public event PropertyChangedEventHandler PropertyChanged;

        public bool IsVisible
		{
			get
			{
				return _IsVisible;
			}
			// The setter raises the notification even when the value has not changed.
			set
			{
				_IsVisible = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
			}
		}

		internal void Show()
		{
			IsVisible = true;
		}

		public void AddTransfer(scp.TransferManager.Context ctx)
		{
			ActiveTransfers.Add(new TransferObject(this, ctx));
			Show();
		}

		public SCPStatistics SendUpdateEventsAndGetStatistics()
		{
			var stats = default(SCPStatistics);

			// Iterates over a snapshot because rows whose status is DeletedByUser remove
			// themselves from ActiveTransfers during this loop.
			foreach (TransferObject obj in ActiveTransfers.ToArray())
				obj.SendUpdateEvents(ref stats);

			return stats;
		}

		public void Close()
		{
			IsVisible = false;
		}

		/// <summary>
		/// Removes only rows whose status is Done. Failed and queued rows stay in the list. The
		/// snapshot allows removal while looping.
		/// </summary>
		public void RemoveCompleted()
		{
			foreach (TransferObject transfer in ActiveTransfers.ToArray())
			{
				if (transfer.Status == scp.TransferManager.TransferStatus.Done)
				{
					ActiveTransfers.Remove(transfer);
				}
			}
		}

		public bool IsPaused
		{
			get
			{
				// Reads as false when there is no session or no transfer manager. The setter,
				// however, needs both to exist.
				return _Session?.TransferManager?.IsPaused == true;
			}
			set
			{
				_Session.TransferManager.IsPaused = value;
			}
		}
	}
}
