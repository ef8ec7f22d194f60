/*
 * Backs the new SSH connection dialog around a working settings object taken from CloneSlow, or a
 * fresh one when none is given. Most bound properties read and write that object directly. Proxy,
 * alias, key file, keepalive and saved password are held apart and copied back only when Connect
 * calls UpdateSettingsFieldsOrThrow. Connect then starts the BackgroundSessionInitiator, whose
 * progress, session and proxy-auth callbacks report back through the Dispatcher. A created session
 * ends the flow through CloseRequested(true).
 */
using ManagedLibSSH2;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using static VisualTTY.Backend.BackgroundSessionInitiator;

namespace VisualTTY.Backend
{
	public class NewConnectionController : INotifyPropertyChanged
	{
		/// <summary>
		/// TransferMode maps this onto the settings' EnableOnTheFlyTAR flag: Tar sets it, SCP
		/// clears it.
		/// </summary>
		public enum BatchTransferMode
		{
			[DisplayLabel("On-the-fly TAR")]
			Tar,
			[DisplayLabel("File-by-file SCP (slow)")]
			SCP,
		}

		/// <summary>
		/// Runs the connection attempt; its three events are wired in the constructor to the
		/// handlers below.
		/// </summary>
		BackgroundSessionInitiator _BackgroundSessionInitiator = new BackgroundSessionInitiator();
		public bool SaveSettings { get; set; } = true;
		/// <summary>
		/// Used twice: it asks StartConnect to set up a public key after password login, and it
		/// blocks saving the encrypted password.
		/// </summary>
		public bool SetupPublicKey { get; set; } = true;
		public WindowCustomization Customization { get; }

		public NewConnectionController(SSHConnectionSettings settings, WindowCustomization customization, Dispatcher dispatcher)
		{
			_Dispatcher = dispatcher;
			_Settings = (settings?.CloneSlow() ?? new SSHConnectionSettings());
			// Can only force the bypass on; a true value already in the settings is never cleared
			// here.
			if (customization?.BypassHostKeyCheck == true)
				_Settings.BypassHostKeyCheck = true;

			_BackgroundSessionInitiator.ConnectionProgress += new ConnectionProgressHandler(backgroundSessionInitiator1_ConnectionProgress);
			_BackgroundSessionInitiator.SessionCreated += new SessionCreatedHandler(backgroundSessionInitiator1_SessionCreated);
			_BackgroundSessionInitiator.GetProxyCredentialsFromUser += new BackgroundSessionInitiator.ExceptionHandler(backgroundSessionInitiator1_ProxyAuthRequest);

			Customization = customization;
			if (customization?.VMNameText != null)
				HostNameCaption = "QEMU VM:";
			else
				HostNameCaption = "Host name:";

			// Builds the editable "auth@server:port" text that UpdateSettingsFieldsOrThrow parses
			// back. For example, auth "u:p", server "px" and port 3128 give "u:p@px:3128", and
			// with no auth it is "px:3128".
			UseConnectProxy = !string.IsNullOrEmpty(_Settings.ProxyServer);
			if (UseConnectProxy)
				Proxy = (string.IsNullOrEmpty(_Settings.ProxyAuth) ? "" : _Settings.ProxyAuth + "@") + _Settings.ProxyServer + ":" + _Settings.ProxyPort;
			ConnectionAlias = _Settings.ConnectionAlias;
			HasAlias = !string.IsNullOrEmpty(_Settings.ConnectionAlias);
			HasCustomSSHKeyFile = !string.IsNullOrEmpty(_Settings.ExplicitKeyFile);
			CustomSSHKeyFile = _Settings.ExplicitKeyFile;
			HasKeepaliveInterval = _Settings.KeepaliveInterval > 0;
			KeepAliveInterval = _Settings.KeepaliveInterval;
			// AuthenticationType reads _Settings, so this must follow its assignment. A failed
			// decryption is swallowed and leaves Password null.
			if (AuthenticationType == AuthType.Password)
				try
				{
					Password = PasswordProtector.DecryptPassword(_Settings.EncryptedSavedPassword, @"com.dravidor.smartty.passwords");
				}
				catch { }
		}

		public void BrowseForKeyFile()
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.Filter = @"OpenSSH keys|id_dsa;id_rsa|All files|*.*";
			if (dlg.ShowDialog() == true)
				CustomSSHKeyFile = dlg.FileName;
		}

		/// <summary>
		/// Copies the separately held dialog fields into _Settings. It throws only when the proxy
		/// is enabled but its text is null.
		/// </summary>
		private void UpdateSettingsFieldsOrThrow()
		{
			if (UseConnectProxy)
			{
				var px = Proxy;
				if (px == null)
					throw new Exception("Please specify the proxy server address");

				// Splits at the last '@', so an auth part that itself holds '@' stays whole:
				// "a@b:pw@host:8080" gives auth "a@b:pw" and "host:8080". Without '@', ProxyAuth
				// keeps its earlier value.
				int idx = px.LastIndexOf('@');
				if (idx != -1)
				{
					_Settings.ProxyAuth = px.Substring(0, idx);
					px = px.Substring(idx + 1);
				}

				idx = px.IndexOf(':');
				int port;

				// If there is no ':' or the text after it is not an integer, ProxyServer and
				// ProxyPort keep their earlier values.
				if (idx != -1 && int.TryParse(px.Substring(idx + 1), out port))
				{
					_Settings.ProxyServer = px.Substring(0, idx);
					_Settings.ProxyPort = port;
				}
			}
			else
				_Settings.ProxyServer = _Settings.ProxyAuth = null;

			if (HasAlias)
				_Settings.ConnectionAlias = _ConnectionAlias;
			else
				_Settings.ConnectionAlias = null;

			if (HasCustomSSHKeyFile)
				_Settings.ExplicitKeyFile = CustomSSHKeyFile;
			else
				_Settings.ExplicitKeyFile = null;

			if (HasKeepaliveInterval)
				_Settings.KeepaliveInterval = KeepAliveInterval;
			else
				_Settings.KeepaliveInterval = 0;
			
			// The password is stored only for password auth, when the customization allows it, and
			// when no public key is being set up.
			if (AuthenticationType == AuthType.Password && Customization?.AllowSavingPassword == true && !SetupPublicKey)
				_Settings.EncryptedSavedPassword = PasswordProtector.EncryptPassword(Password, @"com.dravidor.smartty.passwords");
		}

		public bool HasAlias { get; set; }

		/// <summary>
		/// The checks read _Settings directly, since the HostName and UserName setters write there.
		/// A thrown message is meant for the caller to show, and no connection starts.
		/// </summary>
		public void Connect()
		{
			if (string.IsNullOrEmpty(_Settings.HostName))
				throw new Exception("The host name cannot be empty!");
			// The whole string is compared, case-insensitively, so "localhost:22" passes as the
			// hint suggests.
			if (_Settings.HostName?.ToLower() == "localhost")
				throw new Exception("'localhost' is not a valid name for a remote Linux machine.\nIf you are using containers/WSL, consider using the IP address instead, or specifying the port explicitly (e.g. 'localhost:22')");
			if(String.IsNullOrEmpty(_Settings.UserName))
				throw new Exception("The user name cannot be empty!");
			if (HasCustomSSHKeyFile && !string.IsNullOrEmpty(CustomSSHKeyFile) && !File.Exists(CustomSSHKeyFile))
				throw new Exception("The specified OpenSSH key file does not exist!");

			UpdateSettingsFieldsOrThrow();

			ProgressText = "Connecting...";

			var authType = AuthenticationType;
			// The secret is the password for password auth, otherwise the passphrase if
			// HasPassphrase is set, otherwise null.
			_BackgroundSessionInitiator.StartConnect(_Settings, authType == AuthType.Password ? Password : HasPassphrase ? Passphrase : null, SetupPublicKey && authType == AuthType.Password);
		}

		public event Action<Exception> ReportException;

		/// <summary>
		/// Initiator callbacks may arrive off the UI thread, so the event is raised through the
		/// Dispatcher.
		/// </summary>
		private void DoReportException(Exception ex)
		{
			_Dispatcher.BeginInvoke(new Action(() => ReportException?.Invoke(ex)));
		}

		/// <summary>
		/// When an exception is reported, ProgressText is cleared, so a later Cancel closes the
		/// dialog instead of cancelling.
		/// </summary>
		private void backgroundSessionInitiator1_ConnectionProgress(BackgroundSessionInitiator sender, string text, Exception exception)
		{
			try
			{
				ProgressText = text;
				if (exception != null)
				{
					ProgressText = null;
					DoReportException(exception); 
				}
			}
			catch (Exception ex)
			{
				DoReportException(ex);
			}
		}

		/// <summary>
		/// CreatedSession is set before the close is queued, so CloseRequested(true) handlers can
		/// read it.
		/// </summary>
		private void backgroundSessionInitiator1_SessionCreated(BackgroundSessionInitiator sender, SshConnectionWorker connectedSession, SSHConnectionSettings settings)
		{
			try
			{
				CreatedSession = connectedSession;
				_Dispatcher.BeginInvoke(new Action(() => CloseRequested?.Invoke(true)));
			}
			catch (Exception ex)
			{
				DoReportException(ex);
			}
		}

		/// <summary>
		/// If GetHTTPAuthHeader throws, handled keeps the value it came in with.
		/// </summary>
		private void backgroundSessionInitiator1_ProxyAuthRequest(BackgroundSessionInitiator sender, string realm, ref string auth, ref bool handled)
		{
			try
			{
				handled = ErrorReporter.GetHTTPAuthHeader(realm, ref auth);
			}
			catch (Exception ex)
			{
				DoReportException(ex);
			}
		}

		public event Action<bool> CloseRequested;

		/// <summary>
		/// A non-null ProgressText means a connection is under way. The first Cancel stops it and
		/// clears the text, and a second Cancel closes with false.
		/// </summary>
		public void Cancel()
		{
			if (ProgressText != null)
			{
				_BackgroundSessionInitiator.Cancel();
				ProgressText = null;
			}
			else
				CloseRequested?.Invoke(false);
		}

        /// <summary>
        /// Only the setters of ConnectionAlias, HostName, UserName, AuthenticationType,
        /// CustomSSHKeyFile and ProgressText raise this.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
		
		public string HostNameCaption { get; }

		public string ConnectionAlias
		{
			get { return _ConnectionAlias; }
			set { _ConnectionAlias = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectionAlias))); }
		}

		public string HostName
		{
			get { return _Settings.HostName; }
			set { _Settings.HostName = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HostName))); }
		}

		public string UserName
		{
			get { return _Settings.UserName; }
			set { _Settings.UserName = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserName))); }
		}

		public AuthType AuthenticationType
		{
			get { return _Settings.AuthenticationType; }
			set { _Settings.AuthenticationType = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AuthenticationType))); }
		}
		public bool HasPassphrase { get; set; }
		public string Password { get; set; }
		public string Passphrase { get; set; }

		public bool HasCustomSSHKeyFile { get; set; }

		public string CustomSSHKeyFile
		{
			get { return _CustomSSHKeyFile; }
			set { _CustomSSHKeyFile = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CustomSSHKeyFile))); }
		}

		public PublicKeyType KeyType
		{
			get { return _Settings.KeyType; }
			set { _Settings.KeyType = value; }
		}

		public bool UseConnectProxy { get; set; }
		public string Proxy { get; set; }
		
		public bool UseZlib
		{
			get { return _Settings.EnableCompression; }
			set { _Settings.EnableCompression = value; }
		}

		public bool EmulateSCPWithCat
		{
			get { return _Settings.EmulateSCPWithCat; }
			set { _Settings.EmulateSCPWithCat = value; }
		}

		/// <summary>
		/// Any value other than Tar, including SCP, clears EnableOnTheFlyTAR.
		/// </summary>
		public BatchTransferMode TransferMode
		{
			get { return _Settings.EnableOnTheFlyTAR ? BatchTransferMode.Tar : BatchTransferMode.SCP; }
			set { _Settings.EnableOnTheFlyTAR = value == BatchTransferMode.Tar; }
		}

		public bool HasKeepaliveInterval { get; set; }

		public int KeepAliveInterval { get; set; }

		/// <summary>
		/// The working copy itself, which Connect updates before starting.
		/// </summary>
		public SSHConnectionSettings FinalSettings => _Settings;

		public SshConnectionWorker CreatedSession { get; private set; }

		public string ProgressText
		{
			get { return _ProgressText; }
			set { _ProgressText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressText))); }
		}

		/// <summary>
		/// Options for the dialog's captions, visible fields and password saving, set by the caller
		/// and applied in the constructor.
		/// </summary>
		public class WindowCustomization
		{
			public bool BypassHostKeyCheck;

			public string Caption { get; set; } = @"SmarTTY - New SSH Connection";
			public string ConnectButtonText { get; set; } = @"_Connect";
			public string HeaderText { get; set; } = @"Setup new SSH connection";
			public string VMNameText { get; set; }
			public bool ShowAliasField { get; set; }
			public bool SaveCheckboxVisible = true;
			public bool AllowSavingPassword { get; set; }

			public Visibility SaveCheckboxVisibility => SaveCheckboxVisible ? Visibility.Visible : Visibility.Collapsed;

			/// <summary>
			/// MemberwiseClone gives a shallow copy of all fields.
			/// </summary>
			public WindowCustomization Clone() => (WindowCustomization)MemberwiseClone();
		}

		/// <summary>
		/// Holds the working settings; the pass-through properties above read and write it.
		/// </summary>
		SSHConnectionSettings _Settings;
		Dispatcher _Dispatcher;
		string _ConnectionAlias;
		string _CustomSSHKeyFile;
		string _ProgressText;
	}
}
