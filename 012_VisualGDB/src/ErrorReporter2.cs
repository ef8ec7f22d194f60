using System;
using System.Windows.Forms;
using VisualGDB.GUI.WPF;

/// <summary>
/// The package's way to tell the user about errors and to ask questions: messages and questions
/// go through the product's message dialogs, exceptions are logged to the diagnostic log before
/// they are shown. The short names are the ones older callers use (d1 informs, e1 warns, q shows an
/// error, n and t ask, r, y and e report exceptions, v unwraps one, x writes to the log).
/// </summary>
static class ErrorReporter2
{
	/// <summary>Registry value that records the acceptance of the licence agreement.</summary>
	internal const string EulaAcceptedValueName = "EulaAccepted";

	public static void ShowInfo(string message)
	{
		MessageDialogs.ShowInfo("{0}", message);
	}

	public static void d1(string format, params object[] args)
	{
		MessageDialogs.ShowInfo(format, args);
	}

	public static void ShowMessage(string message)
	{
		MessageDialogs.ShowInfo("{0}", message);
	}

	/// <summary>Shows the exception; a cancellation shows nothing when ignoreCancel is set.</summary>
	public static void ShowMessage(Exception ex, bool ignoreCancel)
	{
		Report(ex, ignoreCancel);
	}

	public static void ShowWarning(string message)
	{
		MessageDialogs.ShowWarning("{0}", message);
	}

	public static void e1(string message)
	{
		MessageDialogs.ShowWarning("{0}", message);
	}

	/// <summary>
	/// Warns only while showWarning is set (a setting of the user); ticking the box in the message
	/// turns the setting off, so the warning is not shown again.
	/// </summary>
	public static void e1(string message, ref bool showWarning)
	{
		if (!showWarning)
			return;
		bool dontShowAgain = false;
		AdvancedMessageBox.Show(message, AdvancedMessageBox.MessageBoxImageType.Warning, "Do not show this warning again", ref dontShowAgain, DialogResult.OK);
		if (dontShowAgain)
			showWarning = false;
	}

	public static void ShowError(string format, params object[] args)
	{
		MessageDialogs.ShowError(format, args);
	}

	public static void q(string format, params object[] args)
	{
		MessageDialogs.ShowError(format, args);
	}

	public static void ReportError(string message)
	{
		MessageDialogs.ShowError("{0}", message);
	}

	/// <summary>
	/// The format gets the exception's message as {0}; the full exception goes to the log.
	/// </summary>
	public static void Error(string format, Exception ex)
	{
		Diagnostics2.Log.LogException(ex, format);
		MessageDialogs.ShowError(format, MessageDialogs.GetErrorMessage(ex));
	}

	public static void ShowError(Exception ex)
	{
		Report(ex, true);
	}

	public static void Report(Exception ex)
	{
		Report(ex, false);
	}

	public static void r(Exception ex, bool ignoreCancel)
	{
		Report(ex, ignoreCancel);
	}

	public static void ReportException(Exception ex)
	{
		Report(ex, true);
	}

	public static void HandleException(Exception ex)
	{
		Report(ex, true);
	}

	public static void y(Exception ex)
	{
		Report(ex, true);
	}

	private static void Report(Exception ex, bool ignoreCancel)
	{
		if (ex == null)
			return;
		Diagnostics2.Log.LogException(ex, "reported to the user");
		MessageDialogs.ReportUnhandled(ex, ignoreCancel);
	}

	/// <summary>Logs an exception that was dealt with and needs no user attention.</summary>
	public static void LogHandledException(Exception ex)
	{
		Diagnostics2.Log.Handle(ex, "handled");
	}

	/// <summary>Logs a problem worth a report but not worth interrupting the user.</summary>
	public static void e(Exception ex)
	{
		Diagnostics2.Log.LogException(ex, "internal error");
	}

	/// <summary>Writes a line to the diagnostic log.</summary>
	public static void x(string message)
	{
		Diagnostics2.Log.WriteLine(message);
	}

	/// <summary>The exception inside any reflection wrappers.</summary>
	public static Exception v(Exception ex)
	{
		return MessageDialogs.UnwrapException(ex);
	}

	public static bool AskYesNo(string format, params object[] args)
	{
		return MessageDialogs.AskYesNo(format, args);
	}

	public static bool YesNoQuestion(string message)
	{
		return MessageDialogs.AskYesNo("{0}", message);
	}

	/// <summary>
	/// Asks the user to confirm with a warning; the details (caption, buttons, icon) of older
	/// callers do not change the question.
	/// </summary>
	public static bool Confirm(string message, params object[] details)
	{
		return MessageDialogs.AskWarning("{0}", message);
	}

	public static bool n(string message)
	{
		return MessageDialogs.AskYesNo("{0}", message);
	}

	public static bool t(string message)
	{
		return MessageDialogs.AskYesNo("{0}", message);
	}

	/// <summary>True when the user chose to retry.</summary>
	public static bool AskRetry(string message)
	{
		return MessageDialogs.AskRetryCancel(message);
	}

	/// <summary>
	/// Asks a Yes/No question with a checkbox; the checkbox state is read from and written back to
	/// isChecked.
	/// </summary>
	public static bool AskWithCheckbox(string message, string checkboxText, ref bool isChecked, AdvancedMessageBox.MessageBoxImageType type)
	{
		return MessageDialogs.AskYesNoWithCheckBox(message, checkboxText, ref isChecked, type);
	}

	/// <summary>
	/// Asks the user to accept the licence agreement. Declining cancels the operation that asked
	/// (OperationCanceledException); acceptance is recorded so it is not asked again.
	/// </summary>
	public static void CheckEulaInteractive()
	{
		if (!MessageDialogs.AskYesNo("{0}", "Using this product requires accepting its End-User License Agreement.\nDo you accept the license agreement?"))
			throw new OperationCanceledException("The license agreement was not accepted");

		using (var key = ServiceLocator.GetRegistryKeyForInstallationSettings(true))
			key?.SetValue(EulaAcceptedValueName, 1, Microsoft.Win32.RegistryValueKind.DWord);
	}
}
