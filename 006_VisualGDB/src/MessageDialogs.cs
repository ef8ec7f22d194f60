/*
 * Central point for user-facing messages and error reporting. Each Ask or Show method first checks
 * whether the host runs unattended. In that case a question throws InvalidOperationException and a
 * notice is written to the console. Otherwise it builds a WPF AdvancedMessageBox, and if building
 * or showing it throws, it falls back to a plain WinForms MessageBox with matching buttons and
 * icon. Exception paths lead to ReportUnhandled, which filters cancellation, asks a follow-up
 * question for a few known exception types, and ends in ShowException, whose detail pane is filled
 * by BuildExceptionReport.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.WPF;
using MeldeTia.Tools;
using VisualGDB.Interactive_Common;
using System.Linq;

using AdvancedMessageBox=VisualGDB.GUI.WPF.AdvancedMessageBox;

class MessageDialogs
{
	/// <summary>
	/// Caption for the boxes built here, except the one in ShowTestCompleted.
	/// </summary>
	private const string ProductName = "VisualKernel";

	public static bool AskYesNo(string message, params object[] args)
	{
		if(HostHelpers.AppServices.IsUnattended)
			throw new InvalidOperationException("Requested a message box during an unattended build");
		try
		{
			AdvancedMessageBox box = new AdvancedMessageBox(string.Format(message, args), ProductName, AdvancedMessageBox.MessageBoxImageType.Question, null, (AdvancedMessageBox.ButtonDescription)DialogResult.Yes, (AdvancedMessageBox.ButtonDescription)DialogResult.No);
			box.ShowDialog();
			// Index 0 is the first button passed, Yes, so any other index gives false.
			return box.PressedButtonIndex == 0;
		}
		catch
		{
			return MessageBox.Show(string.Format(message, args), ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
		}
	}

	public static bool AskInfo(string message, params object[] args)
	{
		if(HostHelpers.AppServices.IsUnattended)
			throw new InvalidOperationException("Requested a message box during an unattended build");
		try
		{
			// The Info icon is used, but with Yes/No buttons, so the caller still gets a bool
			// answer as with AskYesNo.
			AdvancedMessageBox box = new AdvancedMessageBox(string.Format(message, args), ProductName, AdvancedMessageBox.MessageBoxImageType.Info, null, (AdvancedMessageBox.ButtonDescription)DialogResult.Yes, (AdvancedMessageBox.ButtonDescription)DialogResult.No);
			box.ShowDialog();
			return box.PressedButtonIndex == 0;
		}
		catch
		{
			return MessageBox.Show(string.Format(message, args), ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes;
		}
	}

	public static bool AskWarning(string message, params object[] args)
	{
		if(HostHelpers.AppServices.IsUnattended)
			throw new InvalidOperationException("Requested a message box during an unattended build");
		try
		{
			AdvancedMessageBox box = new AdvancedMessageBox(string.Format(message, args), ProductName, AdvancedMessageBox.MessageBoxImageType.Warning, null, (AdvancedMessageBox.ButtonDescription)DialogResult.Yes, (AdvancedMessageBox.ButtonDescription)DialogResult.No);
			box.ShowDialog();
			return box.PressedButtonIndex == 0;
		}
		catch
		{
			return MessageBox.Show(string.Format(message, args), ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes;
		}
	}

	public static bool AskError(string message, params object[] args)
	{
		if (HostHelpers.AppServices.IsUnattended)
			throw new InvalidOperationException("Requested a message box during an unattended build");
		try
		{
			AdvancedMessageBox box = new AdvancedMessageBox(string.Format(message, args), ProductName, AdvancedMessageBox.MessageBoxImageType.Error, null, (AdvancedMessageBox.ButtonDescription)DialogResult.Yes, (AdvancedMessageBox.ButtonDescription)DialogResult.No);
			box.ShowDialog();
			return box.PressedButtonIndex == 0;
		}
		catch
		{
			return MessageBox.Show(string.Format(message, args), ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Hand) == DialogResult.Yes;
		}
	}

	public static void ShowWarning(string message, params object[] args)
	{
		if (HostHelpers.AppServices.IsUnattended)
		{
			Console.WriteLine("Warning: " + string.Format(message, args));
			return;
		}
		try
		{
			new AdvancedMessageBox(string.Format(message, args), ProductName, AdvancedMessageBox.MessageBoxImageType.Warning, null, (AdvancedMessageBox.ButtonDescription)DialogResult.OK).ShowDialog();
		}
		catch
		{
			MessageBox.Show(string.Format(message, args), ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}
	}

	public static void ShowError(string message, params object[] args)
	{
		if(HostHelpers.AppServices.IsUnattended)
		{
			Console.WriteLine("Error: " + string.Format(message, args));
			return;
		}

		try
		{
			// With no args the text is used as it stands, so a message with literal braces such as
			// "set {x}" is not run through string.Format, which would throw FormatException on it.
			ShowErrorBox(args.Length == 0 ? message : string.Format(message, args));
		}
		catch
		{
			MessageBox.Show(string.Format(message, args), ProductName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}
	}

	/// <summary>
	/// The WPF box stands in a method of its own: a runtime without WPF (Mono) cannot compile a
	/// method that names it, so ShowError's console branch runs there and only this call fails,
	/// into ShowError's fallback.
	/// </summary>
	static void ShowErrorBox(string text)
	{
		new AdvancedMessageBox(text, ProductName, AdvancedMessageBox.MessageBoxImageType.Error, null, (AdvancedMessageBox.ButtonDescription)DialogResult.OK).ShowDialog();
	}

	public static void ShowStatusMessage(BasicStatusMessage msg)
	{
		// Info and any unlisted status type both show as an information box.
		switch(msg.MessageType)
		{
			case StatusReportType.Error:
				ShowError(msg.Text);
				break;
			case StatusReportType.Warning:
				ShowWarning(msg.Text);
				break;
			case StatusReportType.Info:
			default:
				ShowInfo(msg.Text);
				break;
		}
	}

	public static void ShowErrorWithDetails(string message, IEnumerable<string> details)
	{
		if (HostHelpers.AppServices.IsUnattended)
		{
			Console.WriteLine("Error: " + message);
			return;
		}
		try
		{
			AdvancedMessageBox box = new AdvancedMessageBox(message, ProductName, AdvancedMessageBox.MessageBoxImageType.Error, null, (AdvancedMessageBox.ButtonDescription)DialogResult.OK);
			// The lambda runs only when the user opens the details, so details is enumerated then
			// and not when the box is built.
			box.SetDetailProvider("Show details", () => string.Join("\r\n", details.EnsureNotNull().ToArray()));
			box.ShowDialog();
		}
		catch
		{
			MessageBox.Show(message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}
	}

	public static void ShowInfo(string message, params object[] args)
	{
		if(HostHelpers.AppServices.IsUnattended)
		{
			Console.WriteLine("Info: " + string.Format(message, args));
			return;
		}
		try
		{
			new AdvancedMessageBox(string.Format(message, args), ProductName, AdvancedMessageBox.MessageBoxImageType.Info, null, (AdvancedMessageBox.ButtonDescription)DialogResult.OK).ShowDialog();
		}
		catch
		{
			MessageBox.Show(string.Format(message, args), ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
		}
	}

	public static void ShowInfoOnce(string message, ref bool ShowAgain)
	{
		ShowMessageOnce(AdvancedMessageBox.MessageBoxImageType.Info, message, ref ShowAgain);
	}

	public static void ShowWarningOnce(string message, ref bool ShowAgain)
	{
		ShowMessageOnce(AdvancedMessageBox.MessageBoxImageType.Warning, message, ref ShowAgain);
	}

	/// <summary>
	/// Returns at once if the caller's flag is already false. Ticking the checkbox clears the flag
	/// through the ref parameter and then saves the application settings. Unattended runs print the
	/// message whatever the flag says.
	/// </summary>
	public static void ShowMessageOnce(AdvancedMessageBox.MessageBoxImageType messageType, string message, ref bool ShowAgain)
	{
		if (HostHelpers.AppServices.IsUnattended)
		{
			Console.WriteLine("Info: " + message);
			return;
		}
		if (!ShowAgain)
			return;
		try
		{
			var box = new AdvancedMessageBox(message, ProductName, messageType, "Don't show this message again", (AdvancedMessageBox.ButtonDescription)DialogResult.OK);
			box.ShowDialog();
			if(box.CheckBoxIsChecked)
			{
				ShowAgain = false;
				HostHelpers.AppServices.AppSettings.Save();
			}
		}
		catch
		{
			MessageBox.Show(message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
		}
	}


	/// <summary>
	/// The checkbox starts in the state of ShowNextTime, and its final state is written back
	/// whichever button is pressed. If the WPF box fails, the fallback asks through AskYesNo with
	/// "{0}" so braces in message stay literal, and the flag is left unchanged.
	/// </summary>
	public static bool AskYesNoWithCheckBox(string message, string checkboxText, ref bool ShowNextTime, AdvancedMessageBox.MessageBoxImageType type = AdvancedMessageBox.MessageBoxImageType.Question)
	{
		try
		{
			var box = new AdvancedMessageBox(message, ProductName, type, checkboxText, (AdvancedMessageBox.ButtonDescription)DialogResult.Yes, (AdvancedMessageBox.ButtonDescription)DialogResult.No)
			{
				CheckBoxIsChecked = ShowNextTime
			};
			box.ShowDialog();
			ShowNextTime = box.CheckBoxIsChecked;
			return box.PressedButtonIndex == 0;
		}
		catch
		{
			return AskYesNo("{0}", message);
		}
	}

	public static DialogResult AskYesNoCancel(string message, params object[] args)
	{
		if(HostHelpers.AppServices.IsUnattended)
			throw new InvalidOperationException("Requested a message box during an unattended build");
		try
		{
			AdvancedMessageBox box = new AdvancedMessageBox(string.Format(message, args), ProductName, AdvancedMessageBox.MessageBoxImageType.Question, null, (AdvancedMessageBox.ButtonDescription)DialogResult.Yes, (AdvancedMessageBox.ButtonDescription)DialogResult.No, (AdvancedMessageBox.ButtonDescription)DialogResult.Cancel);
			box.ShowDialog();
			// A null PressedButtonResult is reported as Cancel, the same as pressing Cancel.
			if(box.PressedButtonResult == null)
				return DialogResult.Cancel;
			else
				return (DialogResult)box.PressedButtonResult;
		}
		catch
		{
			return MessageBox.Show(string.Format(message, args), ProductName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
		}
	}


	public static DialogResult AskAbortRetryIgnore(string message, params object[] args)
	{
		if(HostHelpers.AppServices.IsUnattended)
			throw new InvalidOperationException("Requested a message box during an unattended build");
		try
		{
			AdvancedMessageBox box = new AdvancedMessageBox(string.Format(message, args), ProductName, AdvancedMessageBox.MessageBoxImageType.Warning, null, (AdvancedMessageBox.ButtonDescription)DialogResult.Abort, (AdvancedMessageBox.ButtonDescription)DialogResult.Retry, (AdvancedMessageBox.ButtonDescription)DialogResult.Ignore);
			box.ShowDialog();
			// A null result maps to Cancel, so callers can receive Cancel even though no Cancel
			// button is offered.
			if(box.PressedButtonResult == null)
				return DialogResult.Cancel;
			else
				return (DialogResult)box.PressedButtonResult;
		}
		catch
		{
			return MessageBox.Show(string.Format(message, args), ProductName, MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Exclamation);
		}
	}

	public static bool AskRetryCancel(string message)
	{
		if(HostHelpers.AppServices.IsUnattended)
			throw new InvalidOperationException("Requested a message box during an unattended build");
		try
		{
			AdvancedMessageBox box = new AdvancedMessageBox(message, ProductName, AdvancedMessageBox.MessageBoxImageType.Error, null, (AdvancedMessageBox.ButtonDescription)DialogResult.Retry, (AdvancedMessageBox.ButtonDescription)DialogResult.Cancel);
			box.ShowDialog();
			// Only an explicit Retry returns true; Cancel or no result both return false.
			if(box.PressedButtonResult == null)
				return false;
			else
				return (DialogResult)box.PressedButtonResult == DialogResult.Retry;

		}
		catch
		{
			return MessageBox.Show(message, ProductName, MessageBoxButtons.RetryCancel, MessageBoxIcon.Question) == DialogResult.Retry;
		}
	}

	/// <summary>
	/// Strips any depth of TargetInvocationException wrappers. If a wrapper has no inner exception,
	/// the loop ends on null and the original e is returned. For example, TIE(TIE(IOException))
	/// gives the IOException, and a TIE with no inner exception gives that TIE.
	/// </summary>
	public static Exception UnwrapException(Exception e)
	{
		Exception current = e;

		while (current is System.Reflection.TargetInvocationException)
			current = (current as System.Reflection.TargetInvocationException)?.InnerException;
		return current ?? e;
	}

	/// <summary>
	/// Returns the message of the unwrapped exception but logs the original one, so every call
	/// writes a log entry even when the message is only used for display.
	/// </summary>
	public static string GetErrorMessage(Exception ex)
	{
		var derefed = UnwrapException(ex);
		var rv = derefed.Message;
		Logger.Instance.Log(ex, "Unexpected exception");
		return rv;
	}

	private static string ConvertExceptionToString(Exception ex)
	{
		try
		{
			// Appends a compact list of type.method:IL-offset frames to ex.ToString(). Any
			// exception while building it, such as a frame without a declaring type, falls back to
			// plain ToString.
			string trace = string.Join(", ", new System.Diagnostics.StackTrace(ex).GetFrames().ArraySelect(x => $"{x.GetMethod().DeclaringType.FullName}.{x.GetMethod().Name}:{x.GetILOffset()}").ToArray());
			return ex.ToString() + "\r\n   trace=[" + trace + "]";
		}
		catch
		{
			return ex.ToString();
		}
	}

	/// <summary>
	/// Walks the InnerException chain from the outermost exception and gives each one a type header
	/// plus its text with frames; every exception after the first is also marked as inner. A
	/// ReflectionTypeLoadException also lists each loader exception. IsTaskError leaves out the
	/// leading version line.
	/// </summary>
	public static string BuildExceptionReport(Exception ex, bool IsTaskError = false)
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		if (!IsTaskError)
			sb.AppendLine("VisualKernel version: " + VersionInfo.GetVersion());
		for (Exception current = ex; current != null; current = current.InnerException)
		{
			if (current != ex)
				sb.AppendLine("------------------ Inner exception ------------------ ");
			sb.AppendLine("------------------ " + current.GetType().FullName + " ------------------");
			sb.AppendLine(ConvertExceptionToString(current));

			if ((current as System.Reflection.ReflectionTypeLoadException)?.LoaderExceptions != null)
			{
				foreach (var ex2 in ((current as System.Reflection.ReflectionTypeLoadException).LoaderExceptions))
				{
					sb.AppendLine("------------------ Loader exception ------------------");
					sb.AppendLine(ConvertExceptionToString(ex2));
				}
			}
		}
		return sb.ToString();
	}

	/// <summary>
	/// Runs the action and routes any exception to ReportUnhandled; with ignoreCancel set, a
	/// cancellation is dropped without a message.
	/// </summary>
	public static void TryInvoke(Action action, bool ignoreCancel = false)
	{
		try
		{
			action();
		}
		catch (Exception ex)
		{
			ReportUnhandled(ex, ignoreCancel);
		}
	}

	public static void HandleException(Exception ex)
	{
		ReportUnhandled(ex, false);
	}

	public static void ReportUnhandled(Exception ex, bool ignoreCancel)
	{
		// Cancellation is recognised either as OperationCanceledException, even when wrapped in
		// TargetInvocationException, or as one specific COM error code. Without ignoreCancel these
		// reach the generic report like any other exception.
		if (ignoreCancel)
		{
			if (UnwrapException(ex) is System.OperationCanceledException)
				return;

			if (ex is System.Runtime.InteropServices.COMException ce && ce.ErrorCode == unchecked((int)0x8004000C))
				return;
		}
		// The special cases each ask a Yes/No error question, open a help page on Yes, and then
		// return without the generic report.
		if (ex is SudoException)
		{
			if (MessageDialogs.AskError("{0}. Do you want to view more information about problems with sudo?", ex.Message))
				System.Diagnostics.Process.Start("http://vendor.example/KB/?ProblemID=sudo");
			return;
		}

		// A COM failure is matched by its error code together with a method name in its stack
		// trace.
		if ((ex as System.Runtime.InteropServices.COMException)?.ErrorCode == unchecked((int)0x80004005) && ex.StackTrace.Contains("VCProjectEngine.VCConfiguration.get_Tools()"))
		{
			if (MessageDialogs.AskError("Failed to access Visual Studio project properties due to a known bug in VS2017 RC. Do you want to view further details?"))
				System.Diagnostics.Process.Start("http://vendor.example/support/vs2017bug");
			return;
		}

		// There is no return in this branch: after the proxy question, the generic exception box
		// below is shown as well.
		if(ex is CatalogFetchException)
		{
			if(MessageDialogs.AskError("Failed to fetch the package catalog. Do you want to view instructions on configuring a proxy server?"))
				HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.KB_NeedsProxy);
		}

		// The "{0}" format makes the box show just the unwrapped exception message.
		MessageDialogs.ShowException("{0}", ex, MessageBoxButtons.OK);
	}

	public static DialogResult ShowException(string message, Exception ex, MessageBoxButtons buttons = MessageBoxButtons.OK)
	{
		string finalMsg;
		try
		{
			// If formatting or the message lookup throws, for example because message holds stray
			// braces, the full ex.ToString() is shown instead.
			finalMsg = string.Format(message, GetErrorMessage(ex));
		}
		catch
		{
			finalMsg = ex.ToString();
		}

		// Unattended mode shows nothing and returns OK, whatever buttons were requested.
		if(HostHelpers.AppServices.IsUnattended)
		{
			Console.WriteLine("Unhandled Exception");
			Console.WriteLine(finalMsg);
			return DialogResult.OK;
		}

		try
		{
			AdvancedMessageBox box;
			// Only these five button sets get the WPF box with a details link; any other set goes
			// straight to a plain MessageBox without details.
			switch(buttons)
			{
				case MessageBoxButtons.OK:
					box = new AdvancedMessageBox(finalMsg, ProductName, AdvancedMessageBox.MessageBoxImageType.Error, null, (AdvancedMessageBox.ButtonDescription)DialogResult.OK);
					break;
				case MessageBoxButtons.YesNo:
					box = new AdvancedMessageBox(finalMsg, ProductName, AdvancedMessageBox.MessageBoxImageType.Error, null, (AdvancedMessageBox.ButtonDescription)DialogResult.Yes, (AdvancedMessageBox.ButtonDescription)DialogResult.No);
					break;
				case MessageBoxButtons.AbortRetryIgnore:
					box = new AdvancedMessageBox(finalMsg, ProductName, AdvancedMessageBox.MessageBoxImageType.Error, null, (AdvancedMessageBox.ButtonDescription)DialogResult.Abort, (AdvancedMessageBox.ButtonDescription)DialogResult.Retry, (AdvancedMessageBox.ButtonDescription)DialogResult.Ignore);
					break;
				case MessageBoxButtons.OKCancel:
					box = new AdvancedMessageBox(finalMsg, ProductName, AdvancedMessageBox.MessageBoxImageType.Error, null, (AdvancedMessageBox.ButtonDescription)DialogResult.OK, (AdvancedMessageBox.ButtonDescription)DialogResult.Cancel);
					break;
				case MessageBoxButtons.RetryCancel:
					box = new AdvancedMessageBox(finalMsg, ProductName, AdvancedMessageBox.MessageBoxImageType.Error, null, (AdvancedMessageBox.ButtonDescription)DialogResult.Retry, (AdvancedMessageBox.ButtonDescription)DialogResult.Cancel);
					break;
				default:
					return MessageBox.Show(finalMsg, ProductName, buttons, MessageBoxIcon.Hand);
			}
			// The detail text depends on the exception type. A tool startup failure offers its
			// command output, an ExtendedException offers its own details, and anything else
			// offers BuildExceptionReport, which is built only when requested.
			ToolStartupException procError = ex as ToolStartupException;
			if (ex is ToolStartupException)
				box.SetDetailProvider("Show output from failed command", procError.GetDetails);
			else if (ex is ExtendedException extEx)
				box.SetDetailProvider("Show error details", extEx.GetDetails);
			else
				box.SetDetailProvider("Show exception details", () => BuildExceptionReport(ex));
			// A tool startup failure with a single OK button uses DetailedErrorWindow instead, and
			// the box built above is never shown.
			if (procError != null && buttons == MessageBoxButtons.OK)
				return DetailedErrorWindow.Run(procError);

			box.ShowDialog();
			if(box.PressedButtonResult == null)
				return DialogResult.Cancel;
			else
				return (DialogResult)box.PressedButtonResult;
		}
		catch
		{
			// If the WPF path fails, ShowError shows the full exception text, passed as an
			// argument so that its braces are not parsed.
			ShowError("{0}", ex.ToString());
			return DialogResult.OK;
		}
	}

	/// <summary>
	/// For example, msg "Denied" with tips {"A", null, "B"} gives "Denied\n\nA\nB": one blank line,
	/// then one line for each non-empty tip. A null or empty array returns msg unchanged.
	/// </summary>
	protected static string AppendLines(string msg, string[] tips)
	{
		if (tips == null || tips.Length < 1)
			return msg;
		msg += "\n";
		foreach (string tip in tips)
		{
			if (string.IsNullOrEmpty(tip))
				continue;
			msg += "\n" + tip;
		}
		return msg;
	}

	/// <summary>
	/// Records an exception in the error log without showing anything, for failures in background
	/// work and drawing code where a dialog would interrupt the user.
	/// </summary>
	public static void LogError(Exception ex)
	{
		// GetErrorMessage logs the exception through Logger.Instance before it is also written to
		// Logger.ErrorLog here.
		Logger.ErrorLog.LogException(ex, GetErrorMessage(ex));
	}

	public static void ReportError(Exception ex)
	{
		HandleFileException(ex, false);
	}

	public static void HandleFileException(Exception ex, bool ignoreCancel)
	{
		// An access error gets the unwrapped message plus two hints as ShowException's format
		// string; every other exception goes through the generic report.
		if (ex is UnauthorizedAccessException)
		{
			string message = MessageDialogs.GetErrorMessage(ex);
			string[] array = new string[]
			{
			"Is the file marked as read-only?",
			"Does your user account have permission to access this file?"
			};
			MessageDialogs.ShowException(MessageDialogs.AppendLines(message, array), ex, MessageBoxButtons.OK);
			return;
		}
		MessageDialogs.ReportUnhandled(ex, ignoreCancel);
	}

	public static void ShowTestCompleted()
	{
		MessageBox.Show("Done", "Dravidor GUI Test Stage Completed", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
	}

	/// <summary>
	/// Reports the exception carried in the progress arguments and then marks them Handled.
	/// </summary>
	public static void MarkHandled(object sender, ProgressEventArgs args)
	{
		HandleException(args.ex);
		args.Handled = true;
	}

	/// <summary>
	/// Only a direct OperationCanceledException is skipped, without unwrapping, and FatalError then
	/// keeps its value; any other exception is reported and sets the flag to true.
	/// </summary>
	public static void ReportAndFlag(Exception ex, ref bool FatalError)
	{
		if (ex is OperationCanceledException)
			return;
		HandleException(ex);
		FatalError = true;
	}
}
