using System;
using VisualTTY;
using VisualTTY.Backend;

/// <summary>
/// Takes over the prompts and progress of an SSH connection instead of the usual connection
/// windows (when SuppressRegularConnectionGUI is set). Raising CancelRequested cancels the
/// attempt; OnConnectionCompleted is called with the session, or with the error, at its end.
/// </summary>
public interface ISSHTargetConnectionManagerDelegate
{
	bool SuppressRegularConnectionGUI { get; }
	event Action CancelRequested;
	bool MessageBoxHandler(BackgroundSessionInitiator sender, BackgroundSessionInitiator.RequestType messageType, string text);
	void ConnectionProgress(BackgroundSessionInitiator sender, string progressMessage, Exception error);
	void PasswordRequest(BackgroundSessionInitiator sender, SSHConnectionSettings settings, ref string password, ref bool okClicked, bool isKey);
	void ProxyAuthRequest(BackgroundSessionInitiator sender, string proxySettingsName, ref string password, ref bool okClicked);
	void OnConnectionStarting();
	void OnConnectionCompleted(SshConnectionWorker target, Exception error);
}
