using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;
using ManagedLibSSH2;

namespace VisualTTY.Backend
{
	/// <summary>
	/// Opens and signs in an SSH session for saved connection settings, asking the user through
	/// its events for what the settings lack. Events are raised on UiDispatcher's thread when one
	/// is set.
	/// </summary>
	public class BackgroundSessionInitiator
	{
		public enum RequestType
		{
			YesNo,
		}

		public delegate void ConnectionProgressHandler(BackgroundSessionInitiator sender, string text, Exception exception);
		public delegate void SessionCreatedHandler(BackgroundSessionInitiator sender, SshConnectionWorker connectedSession, SSHConnectionSettings settings);
		/// <summary>Asks for proxy credentials ("user:password") for the given realm.</summary>
		public delegate void ExceptionHandler(BackgroundSessionInitiator sender, string realm, ref string auth, ref bool handled);
		public delegate void PasswordRequestHandler(BackgroundSessionInitiator sender, SSHConnectionSettings settings, ref string password, ref bool handled, bool isPassphrase);
		public delegate bool MessageBoxHandler(BackgroundSessionInitiator sender, RequestType requestType, string text);

		static readonly HashSet<string> trustedHostKeys = new HashSet<string>();

		public Dispatcher UiDispatcher;
		public event ConnectionProgressHandler ConnectionProgress;
		public event SessionCreatedHandler SessionCreated;
		public event PasswordRequestHandler AskForPassword;
		public event ExceptionHandler GetProxyCredentialsFromUser;
		public event MessageBoxHandler RequestMessageBox;
		/// <summary>Errors that do not stop the connection, such as a failed public key setup.</summary>
		public event Action<Exception> ExceptionReported;

		/// <summary>Asks whether to trust a host key not seen before; the same as RequestMessageBox.</summary>
		public event MessageBoxHandler UnknownHostKeyFound
		{
			add => RequestMessageBox += value;
			remove => RequestMessageBox -= value;
		}

		/// <summary>Asks for proxy credentials; the same as GetProxyCredentialsFromUser.</summary>
		public event ExceptionHandler ProxyAuthRequest
		{
			add => GetProxyCredentialsFromUser += value;
			remove => GetProxyCredentialsFromUser -= value;
		}

		volatile bool canceled;
		SshConnectionWorker pending;

		/// <summary>
		/// Connects on a thread of its own; the outcome comes through SessionCreated or a
		/// ConnectionProgress call with an exception.
		/// </summary>
		public void StartConnect(SSHConnectionSettings settings, string password, bool setupPublicKey)
		{
			new Thread(() =>
			{
				try
				{
					Connect(settings, password, setupPublicKey);
				}
				catch
				{
					// Already reported through ConnectionProgress.
				}
			}) { IsBackground = true, Name = "SSH connection" }.Start();
		}

		/// <summary>Starts connecting in the background, as StartConnect does.</summary>
		public void BeginConnect(SSHConnectionSettings settings, string password, bool setupPublicKey) => StartConnect(settings, password, setupPublicKey);

		/// <summary>
		/// Connects on the calling thread and returns the signed-in session. The host name may end
		/// with ":port" (22 otherwise). password is the password, or the key passphrase for key
		/// sign-in; setupPublicKey then adds the local public key to the remote authorized keys.
		/// Failures are reported through ConnectionProgress and thrown.
		/// </summary>
		public SshConnectionWorker Connect(SSHConnectionSettings settings, string password, bool setupPublicKey)
		{
			canceled = false;
			SshConnectionWorker session = null;
			try
			{
				string host = settings.HostName;
				int port = 22;
				int idx = host.LastIndexOf(':');
				if (idx > 0 && int.TryParse(host.Substring(idx + 1), out var explicitPort))
				{
					port = explicitPort;
					host = host.Substring(0, idx);
				}

				bool useProxy = !string.IsNullOrEmpty(settings.ProxyServer);
				Report("Connecting to " + (useProxy ? settings.ProxyServer + ":" + settings.ProxyPort : host + ":" + port) + "...", null);
				// Tries every address of the name, IPv6 and IPv4 alike.
				var socket = new TcpClient(useProxy ? settings.ProxyServer : host, useProxy ? settings.ProxyPort : port).Client;
				ThrowIfCanceled();

				pending = session = new SshConnectionWorker(socket, host, port, false, false);
				session.KeepaliveInterval = TimeSpan.FromSeconds(settings.KeepaliveInterval);
				string proxyAuth = settings.ProxyAuth;
				if (useProxy)
					UseProxy(session, settings, proxyAuth);

				Report("Authenticating as " + settings.UserName + "...", null);
				// A password not given by the caller is the saved one, else asked for through AskForPassword.
				bool usesKey = settings.AuthenticationType != AuthType.Password;
				if (!usesKey && password == null && settings.EncryptedSavedPassword != null)
					password = PasswordProtector.DecryptPassword(settings.EncryptedSavedPassword, "com.dravidor.smartty.passwords");

				string keyFile = usesKey ? GetKeyFile(settings) : null;
				for (bool askedProxy = false; ; )
				{
					ThrowIfCanceled();
					if (!usesKey && password == null)
						password = RequestPassword(settings, false);
					try
					{
						session.Authenticate(settings.UserName, usesKey ? null : password, keyFile, usesKey ? password : null, fp => CheckHostKey(settings, host, port, fp));
						break;
					}
					catch (Renci.SshNet.Common.SshPassPhraseNullOrEmptyException)
					{
						password = RequestPassword(settings, true);
					}
					catch (Renci.SshNet.Common.SshAuthenticationException) when (!usesKey)
					{
						// A wrong password is asked for again until the user cancels.
						password = null;
					}
					catch (Renci.SshNet.Common.ProxyException ex) when (useProxy && !askedProxy)
					{
						askedProxy = true;
						bool handled = false;
						Raise(() => GetProxyCredentialsFromUser?.Invoke(this, settings.ProxyServer, ref proxyAuth, ref handled));
						if (!handled)
							throw new OperationCanceledException(ex.Message, ex);
						UseProxy(session, settings, proxyAuth);
					}
				}
				ThrowIfCanceled();

				if (setupPublicKey && !usesKey)
					SetupPublicKey(session, settings);

				pending = null;
				Report("Connected to " + settings, null);
				Raise(() => SessionCreated?.Invoke(this, session, settings));
				return session;
			}
			catch (Exception ex)
			{
				pending = null;
				session?.Dispose();
				var reported = canceled && !(ex is OperationCanceledException) ? new OperationCanceledException(ex.Message, ex) : ex;
				Report(null, reported);
				if (reported != ex)
					throw reported;
				throw;
			}
		}

		/// <summary>
		/// Stops a running Connect: it throws OperationCanceledException at its next step.
		/// </summary>
		public void Cancel()
		{
			canceled = true;
			pending?.Dispose();
		}

		/// <summary>Stops a running connection attempt, as Cancel does.</summary>
		public void CancelConnection() => Cancel();

		void ThrowIfCanceled()
		{
			if (canceled)
				throw new OperationCanceledException();
		}

		static void UseProxy(SshConnectionWorker session, SSHConnectionSettings settings, string auth)
		{
			int idx = auth?.IndexOf(':') ?? -1;
			session.UseHttpProxy(settings.ProxyServer, settings.ProxyPort, idx < 0 ? auth : auth.Substring(0, idx), idx < 0 ? null : auth.Substring(idx + 1));
		}

		/// <summary>
		/// The explicit key file, or the user's default OpenSSH key of the settings' key type.
		/// </summary>
		static string GetKeyFile(SSHConnectionSettings settings)
		{
			if (!string.IsNullOrEmpty(settings.ExplicitKeyFile))
				return settings.ExplicitKeyFile;
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", settings.KeyType == PublicKeyType.DSA ? "id_dsa" : "id_rsa");
		}

		string RequestPassword(SSHConnectionSettings settings, bool isPassphrase)
		{
			string password = null;
			bool handled = false;
			Raise(() => AskForPassword?.Invoke(this, settings, ref password, ref handled, isPassphrase));
			if (!handled || password == null)
				throw new OperationCanceledException();
			return password;
		}

		/// <summary>
		/// Settings that bypass the check trust any key. Otherwise the user is asked once per host
		/// and key in this process; with nobody to ask, the key is refused.
		/// </summary>
		bool CheckHostKey(SSHConnectionSettings settings, string host, int port, string fingerprint)
		{
			if (settings.BypassHostKeyCheck)
				return true;
			string key = host + ":" + port + " " + fingerprint;
			lock (trustedHostKeys)
				if (trustedHostKeys.Contains(key))
					return true;

			bool trusted = false;
			Raise(() => trusted = RequestMessageBox?.Invoke(this, RequestType.YesNo, "The host key of " + host + ":" + port + " has the SHA-256 fingerprint " + fingerprint + ". Do you trust this host?") == true);
			if (trusted)
				lock (trustedHostKeys)
					trustedHostKeys.Add(key);
			return trusted;
		}

		/// <summary>
		/// Appends the local public key to the remote authorized keys and switches the settings to
		/// key sign-in. A failure leaves the settings as they were and is only reported.
		/// </summary>
		void SetupPublicKey(SshConnectionWorker session, SSHConnectionSettings settings)
		{
			try
			{
				Report("Setting up public key authentication...", null);
				string keyFile = GetKeyFile(settings);
				if (!File.Exists(keyFile + ".pub"))
					throw new Exception("No public key found at " + keyFile + ".pub");
				string publicKey = File.ReadAllText(keyFile + ".pub").Trim().Replace("'", "");
				int exitCode = session.RunCommand("mkdir -p ~/.ssh && chmod 700 ~/.ssh && echo '" + publicKey + "' >> ~/.ssh/authorized_keys && chmod 600 ~/.ssh/authorized_keys", out _, out string error);
				if (exitCode != 0)
					throw new Exception("Failed to add the public key to the authorized keys: " + error);
				settings.AuthenticationType = AuthType.OpenSSHKey;
				settings.ExplicitKeyFile = keyFile;
				settings.EncryptedSavedPassword = null;
			}
			catch (Exception ex)
			{
				Raise(() => ExceptionReported?.Invoke(ex));
			}
		}

		void Report(string text, Exception exception)
		{
			Raise(() => ConnectionProgress?.Invoke(this, text, exception));
		}

		void Raise(Action action)
		{
			if (UiDispatcher != null && !UiDispatcher.CheckAccess())
				UiDispatcher.Invoke(DispatcherPriority.Normal, action);
			else
				action();
		}
	}
}
