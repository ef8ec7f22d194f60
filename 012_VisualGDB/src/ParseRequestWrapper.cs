/*
 * Wraps a Visual Studio managed-package ParseRequest so it can be passed on as an IParseInput.
 * File name, text, line, column, reason and timestamp are read straight from the request. The
 * constructor also asks the language service for a completion context for the request's view and
 * keeps that context's text and first span. Buffer, SourceContext, Status and IsSinkFlagged reach
 * the owning buffer through the request's sink. They only do so when the sink is a
 * CodeSource.HighlightSink, and otherwise return null, zero or false.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;
using System;

internal partial class ParseRequestWrapper : IParseInput
{
	public string FileName { get { return request.FileName; } }
	public string Text { get { return request.Text; } }
	public int Line { get { return request.Line; } }
	public int Column { get { return request.Col; } }

	readonly Microsoft.VisualStudio.Package.ParseRequest request;
	string docData;
	CommentSpanState _documentSpan;
	/// <summary>
	/// docData and _documentSpan stay null when the request has no view, when
	/// RetrieveCompletionContext returns null, or when the context has no spans. Only the first
	/// span is kept, even if the context holds several.
	/// </summary>
	internal ParseRequestWrapper(DravidorLanguageService package, Microsoft.VisualStudio.Package.ParseRequest request)
	{
		this.request = request;
		if (request.View != null)
		{
			var files = package.RetrieveCompletionContext(request.View);
			if (files != null)
			{
				this.docData = files.Text;
				if (files.Spans != null && files.Spans.Length > 0)
					_documentSpan = TokenConverters.ToTextSpanData(files.Spans[0]);
			}
		}
	}

	public CommentSpanState Span { get { return _documentSpan; } }
	public string ViewName { get { return docData; } }

	/// <summary>
	/// False when the request is null or its sink is not a HighlightSink; the cast after the type
	/// test reads IsInteractive from that sink.
	/// </summary>
	public bool IsSinkFlagged { get { return request != null && request.Sink is CodeSource.HighlightSink && ((CodeSource.HighlightSink)request.Sink).IsInteractive; } }
	public AdornmentManager SourceContext
	{
		get
		{
			CodeSource.HighlightSink sink = request.Sink as CodeSource.HighlightSink;
			if (sink == null)
				return null;
			return sink.Owner.Host.SourceFileExtension;
		}
	}
	public IVsTextView View { get { return request.View; } }
	public ParseReasonWrapper Reason { get { return (ParseReasonWrapper)request.Reason; } }
	public ColorSpan TokenData { get { return TokenConverters.ToLexToken(request.TokenInfo); } }

	/// <summary>
	/// Besides moving the column, this stamps the request with the owner's current ChangeCount, so
	/// Timestamp then reports the change count at the moment the column was set. With any other
	/// kind of sink the old timestamp stays.
	/// </summary>
	public void SetColumn(int col)
	{
		request.Col = col;
		CodeSource.HighlightSink sink = request.Sink as CodeSource.HighlightSink;
		if (sink != null)
			request.Timestamp = sink.Owner.ChangeCount;
	}

	public int Timestamp { get { return request.Timestamp; } }

	public EditableBuffer Buffer
	{
		get
		{
			if (request == null)
				return null;
			CodeSource.HighlightSink sink = request.Sink as CodeSource.HighlightSink;
			if (sink == null)
				return null;

			return sink.Owner;

		}
	}


	/// <summary>
	/// Returns 0 whenever Buffer is null or is not a CodeSource; otherwise the buffer's last
	/// command is mapped through ToCommandStatus.
	/// </summary>
	public CommandSupport.CommandStatus Status
	{
		get
		{
			CodeSource buffer = Buffer as CodeSource;
			if (buffer == null)
				return 0;

			return TokenConverters.ToCommandStatus(buffer.LastCommand);
		}
	}

	/// <summary>
	/// Checks docData, the completion-context text that ViewName returns, not request.FileName. So
	/// it is true only when the constructor received a context with text.
	/// </summary>
	public bool HasFileName { get { return docData != null; } }
}
