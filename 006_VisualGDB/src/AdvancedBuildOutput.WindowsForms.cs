/*
 * Shows a build log in a text view, turning the log's per-line records into coloring spans,
 * hyperlinks and context-menu actions. SetBuildLog swaps the log and subscribes to its Updated
 * event, and each update runs RefreshContent, which syncs the log into the text buffer through the
 * shared logContext. The view keeps following the end of the output only while the user was last
 * scrolled to the bottom. Coloring, click handling, copying and cursor tracking all read line
 * records through GetLineRecord with that same context. The caret's line decides the current
 * message and command line, which drive badge highlighting and which menu items are shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalleRio.CppEngine;
using VisualGDB.Backend.AdvancedBuildLogs;

using Commands = ZalmeZa.Commands;

internal class BuildLogOutputView : ConsoleTextOperations
{
	/// <summary>
	/// Foreground brushes for error, warning and command-line text, plus backgrounds for the
	/// message under the caret; all are rebuilt by RefreshBrushes from the background brightness.
	/// </summary>
	Brush errorBrush, warningBrush, commandLineBrush, currentMessageErrorBrush, currentMessageWarningBrush;
	/// <summary>
	/// Two alternating badge backgrounds each, picked by MessageSequenceNumber modulo the array
	/// length so neighbouring messages differ.
	/// </summary>
	Brush[] errorBrushes, warningBrushes;
	AdvancedBuildLog log;
	AdvancedBuildLog.DocumentSyncContext logContext;
	/// <summary>
	/// Above zero while RefreshContent runs, so scrolls caused by syncing or auto-scrolling do not
	/// change deferredAutoScroll.
	/// </summary>
	int ignoreScrollDepth;
	/// <summary>
	/// Starts true so a new log is followed to its end until the user scrolls away.
	/// </summary>
	bool deferredAutoScroll = true;
	/// <summary>
	/// Message on the caret's line, compared by reference to pick the highlighted badge color.
	/// </summary>
	AdvancedBuildLog.Message currentMessage;
	Commands.CommandLineAction currentCommandLine;
	MenuItem goToMessage, dumpCommandLine;

	public BuildLogOutputView()
	{
		HideSelection = false;
		ShowLineNumbers = false;
		ExtendHighlightToEnd = true;
		ContextMenu = new ContextMenu();
		ContextMenu.MenuItems.Add("Copy").Click += OnCopyLine;
		ContextMenu.MenuItems.Add("Copy All").Click += OnCopyAll;
		goToMessage = ContextMenu.MenuItems.Add("Go to Build Message");
		goToMessage.Click += OnGoToMessage;
		// Shown only while the caret sits on a line that belongs to a message (see OnCursorMoved).
		goToMessage.Visible = false;
		dumpCommandLine = ContextMenu.MenuItems.Add("Dump Command Line to Batch File");
		dumpCommandLine.Click += OnDumpCommandLine;
		dumpCommandLine.Visible = false;
	}

	void OnCopyLine(object sender, EventArgs e)
	{
		try
		{
			if (HasSelection)
				CopySelection(true);
			else
			{
				// With no selection, copies the caret line widened to every adjacent line sharing
				// its message.
				int requestedLine = CaretPosition.Line;
				// Without a log an empty record is used, so AssociatedMessage is null and only
				// this one line is copied.
				var info = log?.GetLineRecord(requestedLine, logContext) ?? new AdvancedBuildLog.Line();
				int startLine = requestedLine, endLine = requestedLine;

				if (info.AssociatedMessage != null)
				{
					for (; startLine > 0; startLine--)
						if (log?.GetLineRecord(startLine - 1, logContext).AssociatedMessage != info.AssociatedMessage)
							break;

					for (; endLine < Buffer.LineCount - 1; endLine++)
						if (log?.GetLineRecord(endLine + 1, logContext).AssociatedMessage != info.AssociatedMessage)
							break;
				}

				string text = string.Join("\r\n", Enumerable.Range(startLine, endLine - startLine + 1).Select(LineText).ToArray());
				ClipboardHelper.SetText(Handle, text);
			}
		}	
		catch(Exception exc)
		{
			// Failures are logged instead of escaping the menu click handler.
			MessageDialogs.LogError(exc);
		}
	}

	void OnCopyAll(object sender, EventArgs e) => CopyAll();

	/// <summary>
	/// Only solid WPF brushes convert; any other brush kind returns the fallback, which callers
	/// pass as the current color so it stays unchanged.
	/// </summary>
	static System.Drawing.Color GetBrushColor(System.Windows.Media.Brush brush, System.Drawing.Color fallback)
	{
		var solidBrush = brush as System.Windows.Media.SolidColorBrush;
		if (solidBrush != null)
			return System.Drawing.Color.FromArgb(solidBrush.Color.A, solidBrush.Color.R, solidBrush.Color.G, solidBrush.Color.B);
		return fallback;
	}

	public void ApplyVisualSettings(OutputWindowVisualSettings settings)
	{
		this.Font = settings.Font;
		this.ForeColor = GetBrushColor(settings.TextColors.Foreground, this.ForeColor);
		this.BackColor = GetBrushColor(settings.TextColors.Background, this.BackColor);
		// Rebuilt here as well because OnBackColorChanged only fires when the color actually
		// changes.
		RefreshBrushes();
	}

	protected override void OnBackColorChanged(EventArgs e)
	{
		base.OnBackColorChanged(e);
		RefreshBrushes();
	}

	SolidBrush NewBackgroundRelativeBrush(double hue, double saturation, double brightness)
	{
		// Dark background (brightness below 0.5): full saturation at the requested brightness.
		// Light background: the requested saturation with the background's own brightness, so the
		// brightness argument is unused there.
		double backgroundBrightness = BackColor.GetBrightness();
		bool isDarkBackground = backgroundBrightness < 0.5;
		return isDarkBackground ? new SolidBrush(ColorMath.FromHSL(hue, 1.0, brightness)) : new SolidBrush(ColorMath.FromHSL(hue, saturation, backgroundBrightness));
	}

	void RefreshBrushes()
	{
		bool isDarkBackground = BackColor.GetBrightness() < 0.5;

		errorBrush = isDarkBackground ? Brushes.OrangeRed : Brushes.Red;
		warningBrush = isDarkBackground ? Brushes.LightGoldenrodYellow : Brushes.DarkGoldenrod;
		commandLineBrush = isDarkBackground ? Brushes.Cyan : Brushes.DarkCyan;

		// The current message gets a stronger tint (0.6, 0.2) than the two alternating badges
		// (0.2/0.13 and 0.3/0.15); hue 0.0 is used for errors and 0.152 for warnings.
		currentMessageErrorBrush = NewBackgroundRelativeBrush(0.0, 0.6, 0.2);
		errorBrushes = new[] { NewBackgroundRelativeBrush(0.0, 0.2, 0.13), NewBackgroundRelativeBrush(0.0, 0.3, 0.15) };

		currentMessageWarningBrush = NewBackgroundRelativeBrush(0.152, 0.6, 0.2);
		warningBrushes = new[] { NewBackgroundRelativeBrush(0.152, 0.2, 0.13), NewBackgroundRelativeBrush(0.152, 0.3, 0.15) };
	}

	internal void SetBuildLog(AdvancedBuildLog newLog)
	{
		// Re-setting the same log does nothing, keeping the buffer and sync context intact.
		if (this.log != newLog)
		{
			// A fresh buffer and a new DocumentSyncContext make the next sync rebuild the text
			// from the start of the new log.
			SetBuffer(new EditableTextBuffer());
			if (this.log != null)
				this.log.Updated -= OnLogUpdated;
			this.log = newLog;
			if (newLog != null)
				newLog.Updated += OnLogUpdated;
			this.logContext = new AdvancedBuildLog.DocumentSyncContext();
			RefreshContent();
		}
	}

	void OnLogUpdated(object sender, EventArgs e)
	{
		// Updates from any log other than the one shown are ignored.
		if (sender != this.log)
			return;
		RefreshContent();
	}

	void RefreshContent()
	{
		try
		{
			ignoreScrollDepth++;
			// Read before syncing; scroll events raised during the sync cannot change it because
			// ignoreScrollDepth is raised.
			bool shouldAutoScrollAfterSync = deferredAutoScroll;
			// The context is passed by ref so the log can record how far the buffer has been
			// filled.
			log?.SynchronizeToDocument(Buffer, ref logContext);
			ResetLayout();
			if (shouldAutoScrollAfterSync)
				MoveToLastLine(true);
		}
		catch
		{ }
		finally
		{
			// Decremented in finally so user scrolls count again even when syncing throws, since
			// that exception is swallowed.
			ignoreScrollDepth--;
		}
	}

	protected override void OnScroll(ScrollEventArgs se)
	{
		base.OnScroll(se);
		// Only user scrolls reach here: leaving the bottom stops auto-follow and returning to it
		// resumes it.
		if (ignoreScrollDepth == 0)
			deferredAutoScroll = ScrolledToBottom;
	}
	
	protected override TextBrowserControl.ColoringSpan[] GetLineColoringInfo(int lineIndex)
	{
		if (HostHelpers.AppServices.AppSettings.AdvancedBuild.ColorAdvancedBuildOutput)
		{
			var info = log?.GetLineRecord(lineIndex, logContext) ?? new AdvancedBuildLog.Line();

			Brush textColor = null, badgeColor = null;
			// Records with no text and a default Defaults value fall through to base coloring.
			if (info.Data.Text != null || info.Data.Defaults != default(UpdateMode))
			{
				// Manual maps to the error brush and Always to the warning brush; otherwise only
				// lines tied to a command line get a color.
				switch (info.Data.Defaults)
				{
					case UpdateMode.Manual: textColor = errorBrush; break;
					case UpdateMode.Always: textColor = warningBrush; break;
					default:
						if (info.AssociatedCommandLine != null)
							textColor = commandLineBrush;
						break;
				}

				if (info.AssociatedMessage != null)
				{
					switch (info.AssociatedMessage.Type)
					{
						case ParsedBuildMessageType.Error:
							badgeColor = info.AssociatedMessage == currentMessage ? currentMessageErrorBrush : errorBrushes[info.MessageSequenceNumber % errorBrushes.Length]; break;
						case ParsedBuildMessageType.Warning: 
							badgeColor = info.AssociatedMessage == currentMessage ? currentMessageWarningBrush : warningBrushes[info.MessageSequenceNumber % warningBrushes.Length]; break;
					}
				}

				// Example: text length 40, Location 10, HyperlinkLength 15 gives spans [0,10),
				// [10,25) underlined and [25,40); spans with Start equal to End, such as a link at
				// offset 0, are dropped.
				if (badgeColor != null || textColor != null || info.Data.HyperlinkLength != 0)
				{
					if (info.Data.HyperlinkLength == 0)
						return new[] { new TextBrowserControl.ColoringSpan { Start = 0, End = info.Data.Text?.Length ?? 0, ForegroundBrush = textColor, BackgroundBrush = badgeColor } };

					return new[]
					{
						new TextBrowserControl.ColoringSpan { Start = 0, End = info.Data.Location, ForegroundBrush = textColor, BackgroundBrush = badgeColor },
						new TextBrowserControl.ColoringSpan { Start = info.Data.Location, End = info.Data.Location + info.Data.HyperlinkLength, ForegroundBrush = textColor, BackgroundBrush = badgeColor,
							Underlined = true },
						new TextBrowserControl.ColoringSpan { Start = info.Data.Location + info.Data.HyperlinkLength, End = info.Data.Text.Length, ForegroundBrush = textColor, BackgroundBrush = badgeColor },
					}.Where(x => x.Start != x.End).ToArray();
				}
			}
		}

		return base.GetLineColoringInfo(lineIndex);
	}

	protected override TextBrowserControl.ClickTarget GetClickTargetAt(int lineNo, Point mousePosition)
	{
		var info = log?.GetLineRecord(lineNo, logContext) ?? new AdvancedBuildLog.Line();
		if (info.Data.UrlApproxPoint.IsValid)
		{
			// The hand cursor appears only when the mouse is within the hyperlink's character
			// range.
			var position = GetPositionAt(mousePosition, false);
			if (position.Character >= info.Data.Location &&
				position.Character < info.Data.Location + info.Data.HyperlinkLength)
			{
				var targetUrl = info.Data.UrlApproxPoint;
				return new TextBrowserControl.ClickTarget { HoverCursor = Cursors.Hand, OnClick = () => OpenHyperlink(targetUrl) };
			}
		}

		return base.GetClickTargetAt(lineNo, mousePosition);
	}

	void OpenHyperlink(SourceLocation4 loc)
	{
		try
		{
			// Nothing opens if ProjectRegistry is null.
			HostHelpers.AppServices.ProjectRegistry?.OpenFile(loc.File, loc.Position.Line, loc.Position.CharOffset, ExportFlags.Default);
		}
		catch (Exception exc)
		{
			MessageDialogs.LogError(exc);
		}
	}

	/// <summary>
	/// Selects the whole line text without its line break; invalid positions and empty lines return
	/// false so the base handling runs.
	/// </summary>
	protected override bool HandleTripleClick(MouseEventArgs e)
	{
		var p = GetPositionAt(e.Location, false);
		if (!p.IsValid)
			return false;

		int lineLength = GetLineText(p.Line)?.Length ?? 0;
		if (lineLength == 0)
			return false;
		MoveCaret(new TextBuffer.TextPosition(0, p.Line), TextBrowserControl.CaretDirection.Unspecified);
		SetSelection(true, new TextBuffer.TextPosition(lineLength, p.Line));
		return true;
	}

	protected override void OnMouseDoubleClick(MouseEventArgs e)
	{
		TextBuffer.TextPosition p = GetPositionAt(e.Location, false);
		var info = log?.GetLineRecord(p.Line, logContext) ?? new AdvancedBuildLog.Line();
		// A double-click anywhere on a line with a link opens it, not only over the underlined
		// part.
		if (info.Data.UrlApproxPoint.IsValid)
			OpenHyperlink(info.Data.UrlApproxPoint);
		else
			base.OnMouseDoubleClick(e);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
	}

	protected override void OnCursorMoved(TextBuffer.TextPosition prevLocation, TextBuffer.TextPosition curLocation, bool isSelecting, TextBrowserControl.MoveOrigin source)
	{
		base.OnCursorMoved(prevLocation, curLocation, isSelecting, source);
		var newCurrentMessage = log?.GetLineRecord(curLocation.Line, logContext).AssociatedMessage;
		if (newCurrentMessage != this.currentMessage)
		{
			this.currentMessage = newCurrentMessage;
			goToMessage.Visible = this.currentMessage != null;
			Redraw(); //	Update badge colors since the current message has changed.
		}
		var oldCommandLine = currentCommandLine;
		// Tracked apart from the message; the menu item's visibility is updated only when the
		// command line changes.
		currentCommandLine = log?.GetLineRecord(curLocation.Line, logContext).AssociatedCommandLine;
		if (oldCommandLine != currentCommandLine)
			dumpCommandLine.Visible = currentCommandLine != null;
	}

	public event Action<AdvancedBuildLog.Message> GoToMessageRequested;

	void OnGoToMessage(object sender, EventArgs e)
	{
		if (currentMessage != null)
			GoToMessageRequested?.Invoke(currentMessage);
	}

	/// <summary>
	/// A valid remote host yields a shell script, otherwise a batch file; returns the chosen path,
	/// or null when the dialog is cancelled.
	/// </summary>
	public static string SaveCommandLineToFile(Commands.CommandLineAction action, Commands.RemoteHostSettings remoteHost)
	{
		if (Commands.RemoteHostSettings.IsValid(remoteHost))
		{
			using (var saveDlg = new SaveFileDialog() { Title = "Save Command Line to Script File", Filter = "Script files|*.sh" })
			{
				if (saveDlg.ShowDialog() != DialogResult.OK)
					return null;
				WriteCommandLineScript(action, remoteHost, saveDlg.FileName);
				return saveDlg.FileName;
			}
		}
		else
		{
			using (var saveDlg = new SaveFileDialog() { Title = "Save Command Line to Batch File", Filter = "Batch files|*.bat" })
			{
				if (saveDlg.ShowDialog() != DialogResult.OK)
					return null;
				WriteCommandLineScript(action, remoteHost, saveDlg.FileName);
				return saveDlg.FileName;
			}
		}
	}

	public static void WriteCommandLineScript(Commands.CommandLineAction action, Commands.RemoteHostSettings remoteHost, string fileName)
	{
		if (Commands.RemoteHostSettings.IsValid(remoteHost))
		{
			using (var sw = System.IO.File.CreateText(fileName))
			{
				// Shell form: a comment line, optional cd, exported variables, sourced setup
				// files, then the quoted command with its arguments appended as is.
				sw.WriteLine("# " + action.ToString());
				if (!string.IsNullOrEmpty(action.WorkingDirectory))
					sw.WriteLine("cd " + action.WorkingDirectory);
				foreach (var env in action.Environment?.Records ?? new List<Commands.ModifiedEnvirionment.Record>())
					sw.WriteLine("export " + env.VariableName + "=" + env.Value);
				foreach (var envScript in action.Environment?.EnvironmentSetupFiles ?? new List<string>())
					sw.WriteLine(". " + envScript);
				sw.WriteLine("\"" + action.Command + "\" " + action.Arguments);
			}
		}
		else
		{
			using (var sw = System.IO.File.CreateText(fileName))
			{
				// Batch form: cd /d also switches the drive; environment setup files are not
				// written in this form.
				sw.WriteLine("REM " + action.ToString());
				if (!string.IsNullOrEmpty(action.WorkingDirectory))
					sw.WriteLine("cd /d " + action.WorkingDirectory);
				foreach (var env in action.Environment?.Records ?? new List<Commands.ModifiedEnvirionment.Record>())
					sw.WriteLine("set " + env.VariableName + "=" + env.Value);
				sw.WriteLine("\"" + action.Command + "\" " + action.Arguments);
			}
		}
	}

	void OnDumpCommandLine(object sender, EventArgs e)
	{
		Commands.CommandLineAction a = currentCommandLine;
		if (a == null)
			return;
		SaveCommandLineToFile(a, a.RemoteHost);
	}

	public void NavigateToMessage(bool isUp, bool onlyErrors)
	{
		try
		{
			// -1 means no log or no further message, which is reported to the user instead of
			// moving the caret.
			int nextLine = log?.LocateNextMessage(isUp, onlyErrors, CaretPosition.Line) ?? -1;
			if (nextLine < 0)
			{
				MessageDialogs.ShowInfo("Reached the " + (isUp ? "beginning" : "end") + " of the build log.", new object[0]);
				return;
			}
			MoveCaret(new TextBuffer.TextPosition(0, nextLine), TextBrowserControl.CaretDirection.Unspecified);
		}
		catch (Exception exc)
		{
			MessageDialogs.LogError(exc);
		}
	}

	public void ScrollToMessage(AdvancedBuildLog.Message m)
	{
		// When the message is not found, the caret stays where it is.
		int nextLine = log?.LocateSpecificMessage(m) ?? -1;
		if (nextLine >= 0)
			MoveCaret(new TextBuffer.TextPosition(0, nextLine), TextBrowserControl.CaretDirection.Unspecified);
	}

	public event EventHandler FindRequested;

	public override bool PreProcessMessage(ref Message msg)
	{
		// 0x100 is the Windows key-down message; Ctrl+F raises FindRequested and is consumed so
		// the base class does not handle it.
		if (msg.Msg == 0x100)
		{
			Keys key = (Keys)(int)msg.WParam;

			if (key == Keys.F && (ModifierKeys & Keys.Control) != 0)
			{
				FindRequested?.Invoke(this, EventArgs.Empty);
				return true;
			}
		}
		return base.PreProcessMessage(ref msg);
	}

	/// <summary>
	/// Used by OnCopyLine to fetch each line's text from the buffer.
	/// </summary>
	string LineText(int line) => Buffer.GetLine(line);
}
