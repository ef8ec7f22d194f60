/*
 * Filters commands for one Visual Studio code view, mostly by passing them to the edit context
 * reached through is_.i1.g. QueryCommandStatus and ExecCommand answer and run specific command
 * ids, and HandlePreExec can consume keys before the base class sees them. HandlePreExec also
 * turns Tab and Return into snippet field moves or cancels, and wraps or unwraps a selection in
 * braces or parentheses. Snippet insertion runs through the nested ExpansionSession, and the
 * filter keeps at most one in snippet_. ExecCommand runs inside an is_.f2 scope, and
 * HandlePostExec reads is_.f2.CurrentScope() to replay a typed character, Return or parameter info
 * before the base post-processing.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using GalleRio;
using ZalmeZa;
using VisualGDB.ProjectEngine;
using MSXML;

class ExpansionViewFilter : Microsoft.VisualStudio.Package.ViewFilter
{
	/// <summary>
	/// The code window manager's source as SourceFile, or null if it is another type; almost every
	/// handler reaches the edit context through is_.i1.g.
	/// </summary>
	readonly SourceFile is_ = null;

	public ExpansionViewFilter(Microsoft.VisualStudio.Package.CodeWindowManager mgr, IVsTextView view, bool autoPopLists)
		: base(mgr, view)
	{
		// When true, HandlePreExec sends typed brace and parenthesis characters to
		// processTypedChar.
		autoPopLists_ = autoPopLists;
		is_ = mgr.Source as SourceFile;
	}

	private bool autoPopLists_;
	/// <summary>
	/// Filled lazily by isCompletionCommand; Guid.Empty means not fetched yet, so the lookup is
	/// retried until an edit context exists.
	/// </summary>
	private Guid completionCmdGroup_;
	private const int ExtraCmdId = 22036;
	/// <summary>
	/// Set the first time ExtraCmdGroup/ExtraCmdId is queried; after that the link snippet command
	/// in the completion group is disabled unless ServiceProvider.k is true.
	/// </summary>
	private bool extraCommandQueried_;
	/// <summary>
	/// The OLECMDF supported (1) and enabled (2) flags combined.
	/// </summary>
	private const int StatusSupportedEnabled = 3;
	/// <summary>
	/// Marker types tried in this order by getMarkerAtCaret.
	/// </summary>
	private const int TipMarkerType = 23;
	private const int FallbackTipMarkerType = 24;
	private static readonly Guid ExtraCmdGroup = new Guid("{ddc7e0df-a9f6-4a8b-b7f0-7951e11d8386}");
	private static readonly Guid IntelliSenseCmdGroup = new Guid("{F00DE030-FB9B-4109-98B3-532608627B59}");

	private static void swap(ref int a, ref int b)
	{
		int tmp = a;
		a = b;
		b = tmp;
	}

	/// <summary>
	/// The command group comes from the GUID attribute on the enum type, so Ty must be a command-id
	/// enum such as VSStd2KCmdID. The call goes through this filter's own ExecCommand, so the same
	/// interceptions apply. A null pvaIn is sent as IntPtr.Zero.
	/// </summary>
	private void execCommand<Ty>(Ty command, IntPtr? pvaIn = null)
	{
		Guid cmdGroup = typeof(Ty).GUID;
		ExecCommand(ref cmdGroup, Convert.ToUInt32(command), 0, pvaIn.HasValue ? pvaIn.Value : IntPtr.Zero, IntPtr.Zero);
	}

	/// <summary>
	/// Passed as a ThreadStart callback to i1_2 when HandlePreExec intercepts paste.
	/// </summary>
	private void invokePaste()
	{
		execCommand<VSConstants.VSStd97CmdID>(VSConstants.VSStd97CmdID.Paste);
	}

	public override void OnSetFocus(IVsTextView view)
	{
		base.OnSetFocus(view);
		// The base focus handling runs first, then the edit context, if any, gets the focused view
		// through r_2.
		LanguageCommands EditCtx = is_.i1.g;
		if (EditCtx != null)
			EditCtx.r_2(view);
	}

	/// <summary>
	/// Hierarchy node of the open document. The default value has a null hierarchy, so QueryStatus
	/// returns 0 and Execute returns E_FAIL, and callers need no null check.
	/// </summary>
	private struct HierarchyItem
	{
		public IVsUIHierarchy hierarchy;

		public uint itemId;

		public int QueryStatus(ref Guid cmdUID, uint cmdID)
		{
			if (hierarchy == null)
				return 0;

			// A one-element OLECMD array; the hierarchy fills in cmdf, which is returned as the
			// status flags.
			Microsoft.VisualStudio.OLE.Interop.OLECMD[] cmds = new Microsoft.VisualStudio.OLE.Interop.OLECMD[] { new Microsoft.VisualStudio.OLE.Interop.OLECMD() { cmdID = cmdID } };
			var hr = hierarchy.QueryStatusCommand(itemId, ref cmdUID, 1, cmds, IntPtr.Zero);

			if (ErrorHandler.Succeeded(hr))
				return (int)cmds[0].cmdf;

			return 0;
		}

		public int Execute(ref Guid cmdUID, uint cmdID)
		{
			if (hierarchy == null)
				return VSConstants.E_FAIL;

			int ret = hierarchy.ExecCommand(itemId, ref cmdUID, cmdID, 0, IntPtr.Zero, IntPtr.Zero);
			return ret;
		}
	}

	/// <summary>
	/// Finds the hierarchy and item id of this file opened in the code logical view; returns the
	/// empty default if it is not open.
	/// </summary>
	private HierarchyItem getActiveDocHierarchyItem()
	{
		IVsUIHierarchy hier;
		uint itemId;
		IVsWindowFrame windowFrame;

		if (VsShellUtilities.IsDocumentOpen(is_.LanguageService.Site, is_.GetFilePath(), VSConstants.LOGVIEWID_Code, out hier, out itemId, out windowFrame))
			return new HierarchyItem() { hierarchy = hier, itemId = itemId };

		return new HierarchyItem();
	}

	/// <summary>
	/// Checks are made in order and the first match decides; anything unmatched falls through to
	/// the base class. A return of 0 reports the command as not supported.
	/// </summary>
	protected override int QueryCommandStatus(ref Guid cmdGuid, uint cmdID)
	{
		LanguageCommands EditCtx = is_.i1.g;

		if (cmdGuid == new Guid("6cd672f5-9c1a-11d1-ade3-00c04fb6be4c") && cmdID == 35113 && EditCtx != null && EditCtx.c1_2(CommandKind.Expand, TextView, is_))
			return StatusSupportedEnabled;

		if (cmdGuid == VSConstants.VSStd2K)
		{
			if (cmdID == 138 && EditCtx != null && EditCtx.c1_2(CommandKind.Recompute, TextView, is_))
				return StatusSupportedEnabled;

			// Commands 150 and 133 are always enabled; ExecCommand handles 133 by calling
			// SourceFile.e1.
			if (cmdID == 150)
				return StatusSupportedEnabled;

			if (cmdID == 323 || cmdID == 1561) //Insert Snippet or Surround With
			{
				if (EditCtx != null && EditCtx.j_2() != Guid.Empty)
					return StatusSupportedEnabled;
			}

			if (cmdID == 1550 && EditCtx != null && EditCtx.c1_2(CommandKind.ViewEvent, TextView, is_))
				return StatusSupportedEnabled;

			if (cmdID == 133)
				return StatusSupportedEnabled;

			// If n maps the file to a SingleFileBuilder, its b_4 decides the status; when b_4 is
			// false, control falls on to the base status. Otherwise the document's project
			// hierarchy answers.
			if (cmdID == 350)
			{
				String fileName = base.Source.GetFilePath();

				object p = (Source.LanguageService as ServiceProvider).n(fileName);
				var mg = p as SingleFileBuilder;
				if (mg != null)
				{
					if (mg.b_4(fileName, default(SingleFileBuildMode)))
						return StatusSupportedEnabled;
				}
				else
					return getActiveDocHierarchyItem().QueryStatus(ref cmdGuid, cmdID);
			}
		}
		else if (isCompletionCommand(cmdGuid))
		{
			// A t2 of 0 means no link snippet command id, so no completion-group command takes
			// this branch.
			int linkSnippetCommand = (Source.LanguageService as ServiceProvider).t2;
			if (linkSnippetCommand != 0 && (int)cmdID == linkSnippetCommand)
			{
				if (extraCommandQueried_ && !(Source.LanguageService as ServiceProvider).k)
					return 0;

				if (EditCtx != null && EditCtx.c1_2(CommandKind.InvokeToolTip, TextView, is_))
					return StatusSupportedEnabled;

				return 0;
			}

			// Every other completion-group command gets its status only from h1_2 and never
			// reaches the base class.
			if (EditCtx != null)
				return EditCtx.h1_2(TextView, is_, cmdID);
		}

		if (cmdGuid == ExtraCmdGroup && cmdID == ExtraCmdId)
		{
			// Recorded even when the command ends up not enabled.
			extraCommandQueried_ = true;
			if (EditCtx != null && EditCtx.c1_2(CommandKind.InvokeToolTip, TextView, is_))
				return StatusSupportedEnabled;
		}

		// Enabled whenever an edit context exists; HandlePreExec runs this command through i1_2.
		if (cmdGuid == typeof(VSConstants.VSStd97CmdID).GUID && cmdID == 655 && EditCtx != null)
			return StatusSupportedEnabled;

		return base.QueryCommandStatus(ref cmdGuid, cmdID);
	}

	/// <summary>
	/// Cached expansion manager. It stays null, and is fetched again on the next call, while
	/// SVsTextManager is unavailable.
	/// </summary>
	IVsExpansionManager expansionMGR;
	private IVsExpansionManager getExpansionMgr()
	{
		if (expansionMGR == null)
		{
			IVsTextManager2 textManager = is_.LanguageService.GetService(typeof(SVsTextManager)) as IVsTextManager2;
			if (textManager == null) return null;
			textManager.GetExpansionManager(out expansionMGR);
		}

		return expansionMGR;
	}

	/// <summary>
	/// Client for a single snippet insertion. For Surround With it saves the selected text before
	/// inserting and, after insertion, puts that text at the snippet's end span and reformats it.
	/// </summary>
	class ExpansionSession : IVsExpansionClient, IDisposable
	{
		readonly IVsExpansion editor_;
		readonly IVsTextView view_;
		/// <summary>
		/// Holds the active expansion session from the Insert*Expansion out parameter; null when
		/// none is active.
		/// </summary>
		IVsExpansionSession session_;
		readonly Guid snippetMgr_;
		readonly TextSpan initialSpan_;
		bool removeLastNewline_ = false;
		readonly SourceFile serv_;
		readonly bool surroundSelectionWithSnippet_;
		/// <summary>
		/// Text of initialSpan_ captured by prepare, only when surrounding.
		/// </summary>
		string oldValue_;

		public ExpansionSession(SourceFile serv, IVsTextView tv, IVsExpansion editor, Guid mgr, TextSpan ts, bool surrSelection)
		{
			editor_ = editor;
			snippetMgr_ = mgr;
			serv_ = serv;
			view_ = tv;
			initialSpan_ = ts;
			surroundSelectionWithSnippet_ = surrSelection;
		}

		#region IVsExpansionClient Members

		public int EndExpansion()
		{
			// Once the editor ends the expansion, MoveToExpansionField and CancelExpansion return
			// false, so Tab and Return go back to normal handling.
			session_ = null;
			return 0;
		}

		/// <summary>
		/// Formats only ts[0] in Selection mode. d_2 returns the replacements, and they are applied
		/// through serv_.i_2 along with the parse result tio.
		/// </summary>
		public int FormatSpan(IVsTextLines pBuffer, TextSpan[] ts)
		{
			var ctx = serv_.i1.g;
			if (ctx != null)
			{
				ParseResult? tio;
				var replacements = ctx.d_2(view_, serv_, ts[0], FormatMode.Selection, out tio);

				if (replacements != null)
					serv_.i_2(replacements, view_, tio);
			}
			return 0;
		}

		public int GetExpansionFunction(IXMLDOMNode xmlFunctionNode, string bstrFieldName, out IVsExpansionFunction pFunc)
		{
			// No expansion functions are supplied, and IsValidKind and IsValidType accept every
			// kind and type.
			pFunc = null;
			return 0;
		}

		public int IsValidKind(IVsTextLines pBuffer, TextSpan[] ts, string bstrKind, out int pfIsValidKind)
		{
			pfIsValidKind = 1;
			return 0;
		}

		public int IsValidType(IVsTextLines pBuffer, TextSpan[] ts, string[] rgTypes, int iCountTypes, out int pfIsValidType)
		{
			pfIsValidType = 1;
			return 0;
		}

		public int OnAfterInsertion(IVsExpansionSession pSession)
		{
			if (surroundSelectionWithSnippet_ && oldValue_ != null)
			{
				TextSpan[] ts = new TextSpan[1];
				IVsTextLines lines;

				// GetEndSpan gives the snippet's end position. The captured text replaces it, and
				// the span it now occupies (ts3) is reformatted with FormatSpan.
				if (ErrorHandler.Succeeded(pSession.GetEndSpan(ts)) && ErrorHandler.Succeeded(view_.GetBuffer(out lines)))
				{
					IntPtr ptr = Marshal.StringToBSTR(oldValue_);
					TextSpan[] ts3 = new TextSpan[1];
					TextSpan end = ts[0];
					// The length passed is oldValue_.Length, the UTF-16 character count of the
					// BSTR.
					int hr = lines.ReplaceLines(end.iStartLine, end.iStartIndex, end.iEndLine, end.iEndIndex, ptr, oldValue_.Length, ts3);
					Marshal.FreeBSTR(ptr);

					if (ErrorHandler.Succeeded(hr))
						FormatSpan(lines, ts3);
				}
			}

			return 0;
		}

		public int OnBeforeInsertion(IVsExpansionSession pSession)
		{
			return 0;
		}

		private void prepare()
		{
			// Ends any running session first, leaving the caret, so the new insertion does not
			// nest inside the old one. The selection is read before the insertion overwrites
			// initialSpan_.
			endSession(true);

			if (surroundSelectionWithSnippet_)
				view_.GetTextStream(initialSpan_.iStartLine, initialSpan_.iStartIndex, initialSpan_.iEndLine, initialSpan_.iEndIndex, out oldValue_);
		}

		public int OnItemChosen(string pszTitle, string pszPath)
		{
			prepare();

			// Called by the insertion UI when the user picks a snippet, or directly from
			// HandlePreExec for a pending is_.y expansion.
			int hr = editor_.InsertNamedExpansion(pszTitle, pszPath, initialSpan_, this, snippetMgr_, 0, out session_);
			return hr;
		}

		public void InsertSnippet(string snippetText)
		{
			prepare();

			DOMDocument doc = new DOMDocumentClass();

			// Snippet text must be valid XML; otherwise an exception is thrown and nothing is
			// inserted.
			if (!doc.loadXML(snippetText))
				throw new Exception("Failed to load snippet contents");

			removeLastNewline_ = true;
			editor_.InsertSpecificExpansion(doc.documentElement, initialSpan_, this, snippetMgr_, "snippet", out session_);
		}

		public void IndentLines(int begin, int end)
		{
			IVsTextLines lines;

			if (!ErrorHandler.Succeeded(view_.GetBuffer(out lines)))
				return;

			int nLines;

			if (!ErrorHandler.Succeeded(lines.GetLineCount(out nLines)))
				return;

			string newline = "\r\n";
			int newLineLen;
			string ret;
			if (begin - 1 > 0 && ErrorHandler.Succeeded(lines.GetLengthOfLine(begin - 1, out newLineLen)) && ErrorHandler.Succeeded(lines.GetLineText(begin - 1, newLineLen, begin, 0, out ret)))
				newline = ret;

			IntPtr ptr = Marshal.StringToBSTR(newline);

			try
			{
				for (int i = begin; i <= end; i++)
				{
					int lineLength;
					string txt;

					if (!ErrorHandler.Succeeded(lines.GetLengthOfLine(i, out lineLength)))
						continue;

					if (!ErrorHandler.Succeeded(lines.GetLineText(i, lineLength, i + 1, 0, out txt)))
						continue;

					// Lines whose break already matches are left alone, which avoids needless
					// edits.
					if (txt != newline)
					{
						TextSpan[] pSpan = new TextSpan[1];
						int hr = lines.ReplaceLines(i, lineLength, i + 1, 0, ptr, newline.Length, pSpan);
					}
				}
			}
			finally
			{
				Marshal.FreeBSTR(ptr);
			}
		}

		/// <summary>
		/// If only spaces or tabs precede the caret on its line, moves the caret to column 0 and
		/// calls serv_.r, the same call HandleSmartIndent uses; otherwise does nothing.
		/// </summary>
		public int PositionCaretForEditing(IVsTextLines pBuffer, TextSpan[] ts)
		{
			int line, col;

			if (ErrorHandler.Failed(view_.GetCaretPos(out line, out col)))
				return 0;

			string lineText;
			view_.GetTextStream(line, 0, line, col, out lineText);

			if (lineText == null)
				return 0;

			for (int i = 0; i < lineText.Length; i++)
				if (lineText[i] != ' ' && lineText[i] != '\t')
					return 0;

			view_.SetCaretPos(line, 0);
			serv_.r(view_);
			return 0;
		}
		#endregion

		/// <summary>
		/// Ends any active session, leaving the caret where it is.
		/// </summary>
		public void Dispose()
		{
			if (session_ != null)
				endSession(true);
		}

		/// <summary>
		/// Returns true only when an active session took the Tab or Shift-Tab, so HandlePreExec can
		/// consume the key.
		/// </summary>
		public bool MoveToExpansionField(bool bBackwards)
		{
			if (session_ == null)
				return false;

			if (bBackwards)
				session_.GoToPreviousExpansionField();
			else
				session_.GoToNextExpansionField(0);

			return true;
		}

		/// <summary>
		/// Used for Return. It ends the session with leaveCaret false, unlike Dispose and prepare,
		/// and returns whether a session was active.
		/// </summary>
		public bool CancelExpansion()
		{
			if (session_ == null)
				return false;

			endSession(false);
			return true;
		}

		private void endSession(bool leaveCaret)
		{
			if (session_ == null)
				return;

			session_.EndCurrentExpansion(leaveCaret ? 1 : 0);
			session_ = null;
			removeLastNewline_ = false;
		}
	}

	/// <summary>
	/// The current snippet client for this view; HandlePreExec and ExecCommand dispose it before
	/// replacing it.
	/// </summary>
	ExpansionSession snippet_;

	/// <summary>
	/// Inserts request.a as snippet XML over span request.b; called from HandlePostExec after is_.m
	/// is cleared.
	/// </summary>
	private void pasteSnippet(SourceFile.SnippetRequest request)
	{
		IVsTextLines lines;
		var EditCtx = is_.i1.g;
		TextView.GetBuffer(out lines);

		if (EditCtx != null && request != null && lines is IVsExpansion)
		{
			snippet_ = new ExpansionSession(is_, TextView, lines as IVsExpansion, EditCtx.j_2(), request.b, false);
			snippet_.InsertSnippet(request.a);
		}
	}

	/// <summary>
	/// Returning true consumes the command. Return first cancels an active snippet, Tab and
	/// Shift-Tab move between snippet fields, and Tab then inserts a pending is_.y expansion. Only
	/// after these does typed text reach the edit context and processTypedChar.
	/// </summary>
	public override bool HandlePreExec(ref Guid cmdGuid, uint cmdID, uint cmdExecOpt, IntPtr pvaIn, IntPtr pvaOut)
	{
		bool autoPopWasHandled = false;
		var EditCtx = is_.i1.g;

		if (cmdGuid == VSConstants.VSStd2K)
		{
			if (cmdID == 150)
				Source.OnCommand(TextView, (VSConstants.VSStd2KCmdID)cmdID, '\0');

			if (cmdID == (uint)VSConstants.VSStd2KCmdID.RETURN)
			{
				if (snippet_ != null && snippet_.CancelExpansion())
					return true;

				if (EditCtx != null)
					EditCtx.k1_2(TextView, '\n', is_, ref autoPopWasHandled);
			}

			if (snippet_ != null)
			{
				if (cmdID == (uint)VSConstants.VSStd2KCmdID.TAB || cmdID == (uint)VSConstants.VSStd2KCmdID.BACKTAB)
					if (snippet_.MoveToExpansionField(cmdID == (uint)VSConstants.VSStd2KCmdID.BACKTAB))
						return true;
			}

			// A pending expansion with a path is inserted at is_.z. Then is_.y is reset to an
			// empty VsExpansion so the next Tab does not insert it again.
			if (is_.y.path != null && cmdID == (uint)VSConstants.VSStd2KCmdID.TAB && EditCtx != null)
			{
				if (snippet_ != null)
					snippet_.Dispose();

				IVsTextLines lines;
				TextView.GetBuffer(out lines);

				if (lines is IVsExpansion)
				{
					var exp = is_.y;
					snippet_ = new ExpansionSession(is_, TextView, lines as IVsExpansion, EditCtx.j_2(), is_.z, false);
					snippet_.OnItemChosen(exp.title, exp.path);
					is_.y = new VsExpansion();
					return true;
				}
			}
		}
		else if ((cmdGuid == typeof(VSConstants.VSStd97CmdID).GUID && cmdID == 655) ||
			(cmdGuid == IntelliSenseCmdGroup && cmdID == 1))
		{
			// If i1_2 handles the paste, it gets invokePaste to run the standard Paste command
			// itself.
			if (EditCtx != null && EditCtx.i1_2(TextView, is_, new ThreadStart(invokePaste)))
				return true;
		}

		// Errors from reading the variant or from processTypedChar are swallowed, so the command
		// then continues to the base class.
		try
		{
			if (cmdGuid == VSConstants.VSStd2K && cmdID == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
			{
				// TYPECHAR carries the typed character as a VARIANT in pvaIn.
				object ch = System.Runtime.InteropServices.Marshal.GetObjectForNativeVariant(pvaIn);
				char c = Convert.ToChar(ch);

				if (EditCtx != null)
					EditCtx.k1_2(TextView, c, is_, ref autoPopWasHandled);
				// Consuming the key here stops the typed bracket from replacing the selection it
				// has just wrapped or unwrapped.
				if (autoPopLists_ && processTypedChar(c))
					return true;
			}
			else if (cmdGuid == VSConstants.VSStd2K && cmdID == (uint)VSConstants.VSStd2KCmdID.COMPLETEWORD && is_.j)
			{
				// Returns without calling the base class, so its own completion handling is
				// skipped and the command goes on down the chain.
				return false;
			}
		}
		catch
		{ }

		if (autoPopWasHandled)
			return true;

		return base.HandlePreExec(ref cmdGuid, cmdID, cmdExecOpt, pvaIn, pvaOut);
	}

	protected override int ExecCommand(ref Guid cmdGuid, uint cmdID, uint cmdExecOpt, IntPtr pvaIn, IntPtr pvaOut)
	{
		// Everything runs inside an is_.f2 scope, which HandlePostExec later looks at through
		// CurrentScope.
		using (is_.f2.BeginScope(cmdGuid, cmdID, cmdExecOpt, pvaIn, pvaOut))
		{
			bool undoing = false;
			if (cmdGuid == typeof(VSConstants.VSStd97CmdID).GUID)
			{
				if (cmdID == (uint)VSConstants.VSStd97CmdID.Undo || cmdID == (uint)VSConstants.VSStd97CmdID.Redo)
				{
					// Counter c on ServiceProvider rises for the length of Undo/Redo. The early
					// returns below only match other command groups, so these commands always
					// reach the finally that lowers it.
					undoing = true;
					(Source.LanguageService as ServiceProvider).c++;
				}
			}

			var EditCtx = is_.i1.g;
			if (EditCtx != null && cmdGuid == new Guid("6cd672f5-9c1a-11d1-ade3-00c04fb6be4c") && cmdID == 35113)
			{
				EditCtx.e_2(CommandKind.Expand, TextView, is_, (ICodeMapProvider)null);
				return 0;
			}

			if (cmdGuid == VSConstants.VSStd2K && cmdID == 138 && EditCtx != null)
			{
				EditCtx.e_2(CommandKind.Recompute, TextView, is_, (ICodeMapProvider)null);
				return 0;
			}

			if (cmdGuid == VSConstants.VSStd2K && cmdID == 133 && EditCtx != null)
			{
				(Source as SourceFile).e1();
				return 0;
			}

			if (cmdGuid == VSConstants.VSStd2K && cmdID == 1550 && EditCtx != null)
			{
				EditCtx.e_2(CommandKind.ViewEvent, TextView, is_, (ICodeMapProvider)null);
				return 0;
			}

			// Mirrors the status logic for 350: a SingleFileBuilder builds the file, otherwise the
			// project hierarchy runs the command.
			if (cmdGuid == VSConstants.VSStd2K && cmdID == 350)
			{
				string path = Source.GetFilePath();

				object p = (is_.LanguageService as ServiceProvider).n(path);
				var mg = p as SingleFileBuilder;
				if (mg != null)
				{
					mg.a_2(path, default(SingleFileBuildMode));
					return 0;
				}
				else
					return getActiveDocHierarchyItem().Execute(ref cmdGuid, cmdID);
			}

			if (cmdGuid == VSConstants.VSStd2K)
			{
				//Handle 'Insert Snippet' & 'Surround With' from the Edit menu
				if (cmdID == 323 || cmdID == 1561)
				{
					if (EditCtx != null)
					{
						var mgr = EditCtx.j_2();
						if (mgr != Guid.Empty)
						{
							IVsTextLines textLines;

							TextView.GetBuffer(out textLines);
							TextSpan[] ts = new TextSpan[1];
							// Needs a selection span, a buffer that supports expansions and an
							// expansion manager. The picker calls snippet_.OnItemChosen later, and
							// this command still falls through to the base class.
							if (ErrorHandler.Succeeded(TextView.GetSelectionSpan(ts)) && textLines is IVsExpansion && getExpansionMgr() != null)
							{
								if (snippet_ != null)
									snippet_.Dispose();

								bool surround = (cmdID == 1561);

								snippet_ = new ExpansionSession(is_, TextView, textLines as IVsExpansion, mgr, ts[0], surround);
								getExpansionMgr().InvokeInsertionUI(TextView, snippet_, mgr, null, 0, 0, null, 0, 0, (surround) ? "Surround With" : "Insert Snippet", null);
							}
						}
					}
				}
			}

			try
			{
				// Completion-group commands are run only by k_2, never by the base class.
				if (isCompletionCommand(cmdGuid) && EditCtx != null)
					return EditCtx.k_2(TextView, is_, cmdID, cmdExecOpt, pvaIn, pvaOut);

				try
				{
					// Command 147 also shows the smart tag tip for a marker at the caret,
					// swallowing any error, and then still runs the base command.
					if (cmdGuid == VSConstants.VSStd2K && cmdID == 147)
					{
						IVsTextStreamMarker marker = getMarkerAtCaret();
						if (marker != null)
						{
							SmartTagBackend backend = is_.f1;
							if (backend != null)
								backend.ShowTipWindow(is_.LanguageService as ServiceProvider, marker, TextView as IVsTextViewEx, false);
						}
					}
				}
				catch
				{
				}

				if (cmdGuid == typeof(VSConstants.VSStd97CmdID).GUID)
				{
					if (cmdID == (uint)VSConstants.VSStd97CmdID.Copy || cmdID == (uint)VSConstants.VSStd97CmdID.Cut)
					{
						// o_2 captures state before the base class copies or cuts, and c_2 gets
						// that state afterward; ret stays null when there is no edit context.
						object ret = null;
						if (EditCtx != null)
							EditCtx.o_2(TextView, Source as IParseSource, out ret);

						int result = base.ExecCommand(ref cmdGuid, cmdID, cmdExecOpt, pvaIn, pvaOut);

						if (EditCtx != null)
							EditCtx.c_2(TextView, Source as IParseSource, ret);

						return result;
					}
				}

				return base.ExecCommand(ref cmdGuid, cmdID, cmdExecOpt, pvaIn, pvaOut);
			}
			finally
			{
				if (undoing)
					(Source.LanguageService as ServiceProvider).c--;
			}
		}
	}

	/// <summary>
	/// True when cmdGuid is the edit context's completion command group, fetched once through t_2.
	/// </summary>
	private bool isCompletionCommand(Guid cmdGuid)
	{
		if (completionCmdGroup_ == Guid.Empty)
		{
			var EditContext = is_?.i1?.g;
			if (EditContext == null)
				return false;

			completionCmdGroup_ = EditContext.t_2();
		}

		return cmdGuid == completionCmdGroup_;
	}

	/// <summary>
	/// Turns the caret's line and column into a stream offset, for example a line starting at 120
	/// with column 7 gives 127. It tries TipMarkerType and then FallbackTipMarkerType. Any failure
	/// yields null.
	/// </summary>
	private IVsTextStreamMarker getMarkerAtCaret()
	{
		try
		{
			IVsTextStream textStream = Source.GetTextLines() as IVsTextStream;
			int currentLine, currentColumn;

			if (ErrorHandler.Succeeded(TextView.GetCaretPos(out currentLine, out currentColumn)) && textStream != null)
			{
				int position = 0;

				textStream.GetPositionOfLine(currentLine, out position);

				position += currentColumn;

				IVsTextStreamMarker result = findMarkerAt(textStream, position, TipMarkerType);

				if (result == null)
					result = findMarkerAt(textStream, position, FallbackTipMarkerType);

				return result;
			}
		}
		catch
		{
		}

		return null;
	}

	static private IVsTextStreamMarker findMarkerAt(IVsTextStream stream, int position, int markerType)
	{
		IVsTextStreamMarker result;
		// Searches from position + 1, then keeps the result only if position lies inside the
		// marker's span, ends included. Example: span 120 with length 5 accepts 120 to 125, so a
		// caret just after the marker still matches.
		stream.FindMarkerByPosition(markerType, position + 1, 1, out result);

		if (result != null)
		{
			int span;
			int spanLength;
			if (ErrorHandler.Failed(result.GetCurrentSpan(out span, out spanLength)) ||
				 position < span || position > span + spanLength)
				result = null;
		}

		return result;
	}

	public override void HandlePostExec(ref Guid guidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut, bool inProgress)
	{
		// Replays work recorded in the current is_.f2 scope through this filter's ExecCommand. A
		// nonzero Mode is typed as a character, Context.c sends Return, and IsActive sends
		// parameter info.
		ScopeTracker.ScopeInfo preAndPostProcesing = is_.f2.CurrentScope();
		if (preAndPostProcesing != null)
		{
			if (preAndPostProcesing.Mode != 0)
			{
				using (NativeVariantHolder p = new NativeVariantHolder())
				{
					System.Runtime.InteropServices.Marshal.GetNativeVariantForObject(preAndPostProcesing.Mode, p.a);
					execCommand<VSConstants.VSStd2KCmdID>(VSConstants.VSStd2KCmdID.TYPECHAR, p.a);
				}
			}

			if (preAndPostProcesing.Context.c)
				execCommand<VSConstants.VSStd2KCmdID>(VSConstants.VSStd2KCmdID.RETURN);

			if (preAndPostProcesing.IsActive)
				execCommand<VSConstants.VSStd2KCmdID>(VSConstants.VSStd2KCmdID.PARAMINFO);

			// Context.e stops post-processing here, so base handling, Return and paste formatting,
			// and pending snippets are all skipped.
			if (preAndPostProcesing.Context.e)
				return;
		}

		base.HandlePostExec(ref guidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut, inProgress);

		if (guidCmdGroup == VSConstants.VSStd2K && nCmdID == (uint)VSConstants.VSStd2KCmdID.RETURN)
		{
			var EditCtx = is_.i1.g;
			if (EditCtx != null)
				EditCtx.b_2(TextView, '\n', is_);
		}
		else if ((guidCmdGroup == VSConstants.VSStd2K && nCmdID == (uint)VSConstants.VSStd2KCmdID.PASTE) ||
			(guidCmdGroup == VSConstants.GUID_VSStandardCommandSet97 && nCmdID == (uint)VSConstants.VSStd97CmdID.Paste))
		{
			// Pasted text is reformatted over the first recorded change, from its start to its new
			// end line and index.
			var lines = is_.i2;
			if (lines != null && lines.Length != 0)
			{
				var EditCtx = is_.i1.g;

				if (EditCtx != null)
				{
					ParseResult? tio;
					var txt = EditCtx.d_2(TextView, is_,
						new TextSpan { iStartLine = lines[0].iStartLine, iStartIndex = lines[0].iStartIndex, iEndLine = lines[0].iNewEndLine, iEndIndex = lines[0].iNewEndIndex },
						FormatMode.InsertedText, out tio);

					if (txt != null)
						is_.i_2(txt, TextView, tio);
				}
			}
		}

		if (is_.m != null)
		{
			var request = is_.m;
			// Cleared before pasting so the request runs only once, even if the insertion throws.
			is_.m = null;
			pasteSnippet(request);
		}
	}

	/// <summary>
	/// An opening bracket wraps the selection, and a closing bracket removes a surrounding pair.
	/// Returns false for an empty selection, a multi-line selection holding only line breaks, or a
	/// closing bracket whose selection is not enclosed.
	/// </summary>
	private bool processTypedChar(char c)
	{
		char open = '\0';
		char close = '\0';
		bool wrap;

		switch (c)
		{
			case '{':
				open = '{';
				close = '}';
				wrap = true;
				break;
			case '}':
				open = '{';
				close = '}';
				wrap = false;
				break;
			case '(':
				open = '(';
				close = ')';
				wrap = true;
				break;
			case ')':
				open = '(';
				close = ')';
				wrap = false;
				break;
			default:
				return false;
		}

		int startLine, startCol, endLine, endCol;
		bool reversed = false;
		ErrorHandler.ThrowOnFailure(TextView.GetSelection(out startLine, out startCol, out endLine, out endCol));

		if (startLine == endLine && startCol == endCol)
			return false;

		string text;
		if (startLine != endLine && ErrorHandler.Succeeded(TextView.GetSelectedText(out text)))
		{
			if (text?.Trim(new char[] { '\r', '\n' }) == "")
				return false;
		}

		// A selection whose anchor lies after the caret is put in order for editing, then turned
		// back at the end so the selection direction is kept.
		if (startLine > endLine || startLine == endLine && startCol > endCol)
		{
			swap(ref startLine, ref endLine);
			swap(ref startCol, ref endCol);
			reversed = true;
		}

		ErrorHandler.ThrowOnFailure(TextView.GetSelectedText(out text));

		if (wrap)
			text = open.ToString() + text + close.ToString();
		else if (text.Length >= 2 && text[0] == open && text[text.Length - 1] == close)
			text = text.Substring(1, text.Length - 2);
		else
			return false;

		IVsTextLines lines;
		ErrorHandler.ThrowOnFailure(TextView.GetBuffer(out lines));
		TextSpan[] changedSpan = new TextSpan[1];
		IntPtr ptr = Marshal.StringToBSTR(text);
		try
		{
			ErrorHandler.ThrowOnFailure(lines.ReplaceLines(startLine, startCol, endLine, endCol, ptr, text.Length, changedSpan));
		}
		finally
		{
			Marshal.FreeBSTR(ptr);
		}

		// Fixes the selection end. On one line both brackets shift it, for example '(' over
		// columns 4 to 6 gives 4 to 8. Across lines only the closing bracket on the last line
		// does.
		if (wrap)
			endCol += startLine == endLine ? 2 : 1;
		else
			endCol -= startLine == endLine ? 2 : 1;

		if (reversed)
		{
			swap(ref startLine, ref endLine);
			swap(ref startCol, ref endCol);
		}

		ErrorHandler.ThrowOnFailure(TextView.SetSelection(startLine, startCol, endLine, endCol));
		return true;
	}

	public override void HandleGoto(VSConstants.VSStd97CmdID goToCommand)
	{
		// Records the go-to command on the source and logs it before the base class handles it.
		if (Source is SourceFile)
			(Source as SourceFile).g2 = goToCommand;
		if (Source.LanguageService is ServiceProvider)
			(Source.LanguageService as ServiceProvider).u2.LogEvent("GoTo request: " + goToCommand.ToString());
		base.HandleGoto(goToCommand);
	}

	public override void OnChangeCaretLine(IVsTextView textView, int newLine, int oldLine)
	{
		base.OnChangeCaretLine(textView, newLine, oldLine);
		var EditCtx = is_.i1.g;
		// After base handling, the edit context gets the new caret line through v_2, and then the
		// source's m1 runs.
		if (EditCtx != null)
			EditCtx.v_2(textView, is_, newLine);
		is_.m1(textView);
	}

	public override int GetWordExtent(int line, int idx, uint flags, TextSpan[] pSpan)
	{
		// With bit 8 set, the token from f1_2 is used only if d() and l(p) accept it. Without an
		// edit context, WordFinder finds the word in the line text, and failing both, the base
		// class answers.
		if ((flags & 8u) != 0)
		{
			var evt = is_.i1.g;
			if (evt != null)
			{
				SourceCoordinates p = new SourceCoordinates(line, idx);

				ParseResult stok = evt.f1_2(TextView, is_, p);

				if (stok.d() && stok.l(p))
				{
					pSpan[0] = SpanConverter.g(stok);
					return VSConstants.S_OK;
				}
			}
			else
			{
				WordFinder finder = (is_.LanguageService as ServiceProvider)?.u2 as WordFinder;
				int start, end;

				if (finder != null && finder.a(is_.GetLine(line), idx, out start, out end))
				{
					pSpan[0] = new TextSpan { iStartLine = line, iEndLine = line, iStartIndex = start, iEndIndex = end };
					return VSConstants.S_OK;
				}
			}
		}

		return base.GetWordExtent(line, idx, flags, pSpan);
	}

	public override bool HandleSmartIndent()
	{
		var evt = is_.i1.g;
		if (evt == null)
			return base.HandleSmartIndent();

		// With an edit context, smart indent goes entirely to is_.r.
		return is_.r(TextView);
	}

	public override bool CanReformat()
	{
		return true;
	}

	public override void Close()
	{
		// Base closing runs first, then any active snippet session is ended and released.
		base.Close();

		if (this.snippet_ != null)
		{
			this.snippet_.Dispose();
			this.snippet_ = null;
		}
	}

	public override int GetDataTipText(TextSpan[] pSpan, out string pbstrText)
	{
		// If a marker is at the caret and a smart tag backend exists, shows its tip window and
		// returns E_FAIL with null text, so no standard data tip appears.
		IVsTextStreamMarker marker = getMarkerAtCaret();
		if (marker != null)
		{
			SmartTagBackend backend = is_.f1;
			if (backend != null)
			{
				backend.ShowTipWindow(is_.LanguageService as ServiceProvider, marker, TextView as IVsTextViewEx, false);
				pbstrText = null;
				return VSConstants.E_FAIL;
			}
		}

		return base.GetDataTipText(pSpan, out pbstrText);
	}
}
