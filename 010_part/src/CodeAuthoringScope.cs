/*
 * Answers the editor's authoring-scope queries (go-to, method tips, member lists and data tips) by
 * forwarding each one to the matching provider on the LanguageService passed in. Commands and
 * spans are converted through SpanConverter2 on the way. When a provider is absent, the query
 * yields an empty answer, except FindGotoTarget, which throws. Method tips are built from the
 * public methods, CurrentIndex and overloads fields, so callers fill those before GetMethods runs.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;


/// <summary>
/// Authoring scopes are used to support Goto, Methods for information tips, Declarations and data tips.
/// </summary>
internal class CodeAuthoringScope : Microsoft.VisualStudio.Package.AuthoringScope {
	protected LanguageService service;
	private readonly IVsTextView mTextView;

	public MethodEntry[] methods;
	public int CurrentIndex;
	public LanguageService.BracketCharacters overloads;

	private ServiceProvider mServiceProvider;
	private SourceFile mSourceFile;

	public CodeAuthoringScope(LanguageService languageService, IVsTextView textView, ServiceProvider serviceProvider, SourceFile sourceFile) { service = languageService; mTextView = textView; mServiceProvider = serviceProvider; this.mSourceFile = sourceFile; }

	public override string Goto(VSConstants.VSStd97CmdID cmd, IVsTextView textView, int line, int col, out TextSpan span) {
		if (service.GotoProvider == null) {
			span = new TextSpan();
			return null;
		}
		var result = service.GotoProvider.FindTarget(SpanConverter2.ToGotoCommand(cmd), textView, line, col, null);
		if (result.Target == null) {
			span = new TextSpan();
			return null;
		}

		// With a service provider, navigation happens here and the call ends with
		// OperationCanceledException instead of a return value, so callers on this path must
		// expect that exception. Without a service provider, the target and its span are handed
		// back for the caller to navigate.
		if (mServiceProvider != null) {
			mServiceProvider.NavigateTo(result.Target, result.Span, true);
			throw new OperationCanceledException();
		} else {
			span = SpanConverter2.ToTextSpan(result.Span);
			return result.Target;
		}
	}

	public LanguageService.GotoResult FindGotoTarget(VSConstants.VSStd97CmdID cmd, IVsTextView textView, int line, int col, LanguageService.GotoOptions options) {
		if (service.GotoProvider == null) {
			throw new Exception("GoTo result object missing");
		}
		return service.GotoProvider.FindTarget(SpanConverter2.ToGotoCommand(cmd), textView, line, col, options);
	}


	public override Microsoft.VisualStudio.Package.Methods GetMethods(int line, int col, string name) { return new MethodSignatureList(methods, CurrentIndex, overloads); }

	/// <summary>
	/// Without a declarations provider, an empty list is wrapped. With one, only the four
	/// member-completion reasons below are served, and any other reason throws ArgumentException.
	/// </summary>
	public override Microsoft.VisualStudio.Package.Declarations GetDeclarations(IVsTextView view, int l, int org, TokenInfo info, Microsoft.VisualStudio.Package.ParseReason r) {
		DeclarationsBase di;
		if (service.DeclarationsProvider == null) di = new DeclarationList(new List<Declaration>()); else
			switch (r) {
				case ParseReason.MemberSelect:
				case ParseReason.MemberSelectAndHighlightBraces:
				case ParseReason.CompleteWord:
				case ParseReason.DisplayMemberList:
					di = service.DeclarationsProvider.GetDeclarations(view, l, org, mSourceFile);
					break;
				default: throw new ArgumentException("reason");
			}

		return new DeclarationsWrapper(di);
	}

	public override string GetDataTipText(int line, int col, out TextSpan span) {
		if (service.DataTipProvider == null) {
			span = new TextSpan();
			return null;
		}

		// The tip comes back as a pair: Key is the text that is returned and Value is the span it
		// covers.
		var tip = service.DataTipProvider.GetDataTip(mTextView, line, col);
		span = SpanConverter2.ToTextSpan(tip.Value);
		return tip.Key;
	}
}
