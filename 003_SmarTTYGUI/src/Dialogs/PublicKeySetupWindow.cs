/*
 * Installs the user's OpenSSH public key on the remote account through an open session, then
 * switches the connection settings to key sign-in. The dialog proposes a key path from the
 * settings and lets the user browse for one. On Set up it reads the .pub file and runs one shell
 * command on the server. It then updates the settings when there are any, saves them when they
 * have a file name, and closes with OK. Any failure is shown in a message box, and the dialog
 * stays open.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ManagedLibSSH2;
using VisualTTY;

namespace SmarTTY.GUI
{
	/// <summary>
	/// Sets up sign-in with an OpenSSH key for the session's connection: the public key is added
	/// to the remote account's authorized keys, and the connection's settings switch to the key.
	/// </summary>
	public class PublicKeySetupWindow : Form
	{
		readonly SshConnectionWorker _Session;
		readonly SSHConnectionSettings _Settings;
		readonly TextBox _KeyFile;

		public PublicKeySetupWindow(SshConnectionWorker session, SSHConnectionSettings settings)
		{
			_Session = session ?? throw new ArgumentNullException(nameof(session));
			// May be null. In that case only the remote side is changed, and the default key path
			// assumes RSA.
			_Settings = settings;
			Text = "Set up public key authentication";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(480, 140);

			var label = new Label { Text = "Private key (its public key is the same file with .pub):", Location = new Point(12, 12), AutoSize = true };
			_KeyFile = new TextBox { Location = new Point(12, 36), Size = new Size(378, 22), Text = DefaultKeyFile() };
			var browse = new Button { Text = "...", Location = new Point(396, 35), Size = new Size(72, 24) };
			browse.Click += (s, e) =>
			{
				using (var dialog = new OpenFileDialog { FileName = _KeyFile.Text, Filter = "OpenSSH keys|id_*|All files|*.*" })
					if (dialog.ShowDialog(this) == DialogResult.OK)
						_KeyFile.Text = dialog.FileName.EndsWith(".pub") ? dialog.FileName.Substring(0, dialog.FileName.Length - 4) : dialog.FileName;
			};
			var setUp = new Button { Text = "Set up", Location = new Point(312, 103), Size = new Size(75, 25) };
			setUp.Click += (s, e) => SetUp();
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(393, 103), Size = new Size(75, 25) };
			Controls.AddRange(new Control[] { label, _KeyFile, browse, setUp, cancel });
			AcceptButton = setUp;
			CancelButton = cancel;
		}

		string DefaultKeyFile()
		{
			if (!string.IsNullOrEmpty(_Settings?.ExplicitKeyFile))
				return _Settings.ExplicitKeyFile;
			// Without an explicit key file, the default is id_dsa for DSA keys and id_rsa
			// otherwise, in the .ssh folder under the user profile.
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", _Settings?.KeyType == PublicKeyType.DSA ? "id_dsa" : "id_rsa");
		}

		void SetUp()
		{
			try
			{
				string keyFile = _KeyFile.Text.Trim();
				if (!File.Exists(keyFile + ".pub"))
					throw new Exception("No public key found at " + keyFile + ".pub. Create one with ssh-keygen first.");
				// Single quotes are removed so the key can sit inside the single-quoted shell
				// arguments below.
				string publicKey = File.ReadAllText(keyFile + ".pub").Trim().Replace("'", "");
				// Creates the .ssh folder and the authorized keys file with owner-only
				// permissions. The key is appended only if grep finds no identical whole line, so
				// running this twice leaves one copy.
				int exitCode = _Session.RunCommand("mkdir -p ~/.ssh && chmod 700 ~/.ssh && touch ~/.ssh/authorized_keys && (grep -qxF '" + publicKey + "' ~/.ssh/authorized_keys || echo '" + publicKey + "' >> ~/.ssh/authorized_keys) && chmod 600 ~/.ssh/authorized_keys", out _, out string error);
				if (exitCode != 0)
					throw new Exception("Failed to add the public key to the authorized keys: " + error);
				if (_Settings != null)
				{
					_Settings.AuthenticationType = AuthType.OpenSSHKey;
					_Settings.ExplicitKeyFile = keyFile;
					// The saved password is cleared because sign-in now uses the key file.
					_Settings.EncryptedSavedPassword = null;
					if (!string.IsNullOrEmpty(_Settings.FileName))
						_Settings.Save();
				}
				MessageBoxes.Info("The key was added. The next connections to " + (_Settings?.ToString() ?? "this machine") + " will sign in with it.");
				DialogResult = DialogResult.OK;
				Close();
			}
			catch (Exception ex)
			{
				MessageBoxes.Exception(ex);
			}
		}
	}
}
