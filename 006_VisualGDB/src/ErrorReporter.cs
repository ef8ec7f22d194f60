using System;
using Microsoft.VisualBasic;
using VisualTTY.Backend;

/// <summary>
/// Shows errors, notes and questions to the user through the message dialogs, and asks for the
/// credentials of an HTTP proxy that refused a connection.
/// </summary>
static class ErrorReporter
{
	/// <summary>
	/// A cancelled operation is no error and shows nothing.
	/// </summary>
	public static void LogException(Exception ex)
	{
		MessageDialogs.ReportUnhandled(ex, true);
	}

	public static void HandleException(Exception ex)
	{
		MessageDialogs.HandleException(ex);
	}

	public static void Report(Exception ex, bool ignoreCancel)
	{
		MessageDialogs.ReportUnhandled(ex, ignoreCancel);
	}

	/// <summary>
	/// The text is shown as it is; braces in it are not read as format items.
	/// </summary>
	public static void LogInfo(string message)
	{
		MessageDialogs.ShowInfo("{0}", message);
	}

	public static bool AskYesNo(string message, params object[] args)
	{
		return MessageDialogs.AskYesNo(message, args);
	}

	public static bool AskWarning(string message, params object[] args)
	{
		return MessageDialogs.AskWarning(message, args);
	}

	public static bool Confirm(string message)
	{
		return MessageDialogs.AskYesNo("{0}", message);
	}

	public static void ProxyAuthRequest(BackgroundSessionInitiator sender, string realm, ref string auth, ref bool handled)
	{
		handled = GetHTTPAuthHeader(realm, ref auth);
	}

	/// <summary>
	/// Asks for the proxy credentials as "user:password", starting from the ones that were
	/// refused. Returns false and leaves auth as it was when the user cancels or enters nothing,
	/// and in unattended mode, where no one can answer.
	/// </summary>
	public static bool GetHTTPAuthHeader(string realm, ref string auth)
	{
		if (HostHelpers.AppServices.IsUnattended)
			return false;
		string entered = Interaction.InputBox("The proxy server " + realm + " requires authentication.\nPlease enter the credentials as user:password.", "Proxy Authentication", auth ?? "");
		if (string.IsNullOrEmpty(entered))
			return false;
		auth = entered;
		return true;
	}
}
