/*
 * Shows a modal progress window while an SSH connection is opened. The constructor starts a
 * BackgroundSessionInitiator at once and wires its events. Success stores the session and failure
 * stores the exception, and both request a close through DoClose. Because the connection may
 * finish before the window is visible, closing is deferred through _CloseRequested and _Shown, and
 * IsVisibleChanged completes a pending close. Connect builds the window through
 * HostHelpers.InvokeOnSta, shows it unless a close is already pending, then returns the session
 * or, on request, throws the recorded exception.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;
using VisualGDB.GUI.WPF;
using VisualTTY.Backend;

namespace VisualGDB.WPF
{
	/// <summary>
	/// Cancel_Click records this as the failure, so Connect with throwOnErr reports a user
	/// cancellation.
	/// </summary>
	public class SSHConnectionCanceledException : OperationCanceledException
	{}

    public partial class SSHConnectionProgressWindow : Window, INotifyPropertyChanged
    {
        private BackgroundSessionInitiator backgroundSessionInitiator1;
        private VisualTTY.SSHConnectionSettings _Settings;
        private Exception _Exception;
        /// <summary>
        /// Set by Connect when throwOnErr is true, so errors are thrown to the caller instead of
        /// shown in a dialog.
        /// </summary>
        private bool _SuppressExceptionMessage;
        private bool _Shown;
        /// <summary>
        /// Stays null until SessionCreated fires; Connect returns it.
        /// </summary>
        private SshConnectionWorker CreatedSession;
        private string _Status;
        private string _HostName;

        public SSHConnectionProgressWindow(VisualTTY.SSHConnectionSettings settings)
        {
            InitializeComponent();
            _Settings = settings;
            HostName = _Settings.HostName;
            AdvancedMessageBox.FixWindowParent(this);
            backgroundSessionInitiator1 = new BackgroundSessionInitiator() { UiDispatcher = Dispatcher };
            backgroundSessionInitiator1.ConnectionProgress += backgroundSessionInitiator1_ConnectionProgress;
            backgroundSessionInitiator1.SessionCreated += backgroundSessionInitiator1_SessionCreated;
            backgroundSessionInitiator1.AskForPassword += PasswordRequestWindow.AskForPassword;
            backgroundSessionInitiator1.ExceptionReported += ErrorReporter.HandleException;
            backgroundSessionInitiator1.RequestMessageBox += WarningHandler;
            // Connecting starts before the window is shown, so completion events can arrive before
            // Connect shows the dialog.
            backgroundSessionInitiator1.StartConnect(_Settings, null, false);
            IsVisibleChanged += SSHConnectionProgressWindow_IsVisibleChanged;
        }

        void SSHConnectionProgressWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Finishes a close that was requested while the window was not yet visible.
            if (IsVisible && !_Shown)
            {
                _Shown = true;
                if (_CloseRequested)
                    DoClose();
            }
        }

        public static bool WarningHandler(BackgroundSessionInitiator sender,
            BackgroundSessionInitiator.RequestType requestType, string text)
        {
            // The text is passed as a format argument to a "{0}" format, so any braces in it are
            // not read as format items.
            return MessageDialogs.AskWarning("{0}", new object[] { text });
        }

        void backgroundSessionInitiator1_ConnectionProgress(BackgroundSessionInitiator sender, string text, Exception exception)
        {
            if (text != null)
                Status = text;

            if(exception != null)
            {
                // Cancellations and suppressed mode skip the error dialog, but the exception is
                // still recorded and the window still closes.
                if(!(exception is OperationCanceledException) && !_SuppressExceptionMessage)
                    MessageDialogs.ShowError("Cannot connect: " + exception.Message, new object[0]);

                _Exception = exception;
                DoClose();
            }
        }

		private bool _CloseRequested;

		void DoClose()
		{
			// The work is queued on the window's dispatcher, so the flag and Close run on the UI
			// thread. Before the window is shown, this only sets the flag, and the visibility
			// handler or Connect acts on it later.
			Dispatcher.BeginInvoke(new Action(() =>
				                                  {
					                                  _CloseRequested = true;
					                                  if (_Shown)
					                                  {
						                                  try
						                                  {
							                                  Close();
						                                  }
						                                  catch(Exception ex)
						                                  {
							                                  Logger.Logger6.Warning(
								                                  ex, "failed to close the SSH connection progress window");
						                                  }
					                                  }
				                                  }));
		}

        void backgroundSessionInitiator1_SessionCreated(BackgroundSessionInitiator sender, 
            SshConnectionWorker connectedSession, VisualTTY.SSHConnectionSettings settings)
        {
			CreatedSession = connectedSession;
			DoClose();
        }

        public static SshConnectionWorker Connect(VisualTTY.SSHConnectionSettings settings, bool throwOnErr = false)
        {
            var ifact = HostHelpers.InvokeMode.DispatcherFirst;
            return
                HostHelpers.InvokeOnSta(
                    () =>
                        {
                            var wnd = new SSHConnectionProgressWindow(settings);
                            wnd._SuppressExceptionMessage = throwOnErr;
                            // Skips showing the dialog when a close was already requested, because
                            // the window would otherwise stay open.
                            if (!wnd._CloseRequested)
								HostHelpers.ShowWindowDialog(wnd);
                            // Throws only when no session was created and an exception was
                            // recorded; otherwise it returns the session, which may be null.
                            if (throwOnErr && wnd.CreatedSession == null && wnd._Exception != null)
                                throw wnd._Exception;
                            return wnd.CreatedSession;
                        }, ifact);
        }

        public string Status
        { 
            get { return _Status; }
            set
            {
                _Status = value;
                OnPropertyChanged("Status");
            }
        }

		public string HostName
		{
			get { return _HostName; }
			set
			{
				_HostName = value;
				OnPropertyChanged("HostName");
			}
		}

        /// <summary>
        /// Notifies bindings of Status and HostName changes.
        /// </summary>
        void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Records the cancellation before asking the initiator to stop; a later
            // ConnectionProgress report with an exception replaces it.
            _Exception = new SSHConnectionCanceledException();
            backgroundSessionInitiator1.Cancel();
        }
    }
}
