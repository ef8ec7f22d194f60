/*
 * Fills legacy Quick Info sessions with extended information computed on a background thread. The
 * first hover starts an ExtendedQuickInfoRequest. Its worker thread gets a result from the
 * parser's provider and then posts ReportResults to the dispatcher captured when the source was
 * built. If content came back, ReportResults opens a new session through the broker. That session
 * calls AugmentQuickInfoSession again, which now finds the finished content in pendingRequest,
 * adds it and clears the field.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DiagnosticLogs;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

internal class CppQuickInfoSource : IQuickInfoSource, IDisposable
{
	public CppQuickInfoSource(CompletionHost host, ITextBuffer buffer, IQuickInfoBroker broker)
	{
		this.host = host;
		this.broker = broker;
		this.buffer = buffer;
	}

	public void AugmentQuickInfoSession(IQuickInfoSession session, IList<object> quickInfoContent, out ITrackingSpan applicableToSpan)
	{
		// Every early return leaves the out span null, so the session gets nothing from this
		// source.
		applicableToSpan = null;
		CppLanguageService.CppLanguageServiceObject languageServiceObject = (this.host.LanguageService as LanguageServiceBridge)?.u2 as CppLanguageService.CppLanguageServiceObject;
		if (languageServiceObject?.Settings?.Other.DisableQuickInfo == true)
		{
			return;
		}
		SnapshotPoint triggerPoint = session.GetTriggerPoint(this.buffer.CurrentSnapshot).Value;
		if (pc1.GlobalState.e1()?.h3() ?? false)
		{
			return;
		}
		// Finished content is used once: the field is cleared after the content is added, so the
		// next hover starts a new request.
		if (this.pendingRequest?.Content != null)
		{
			applicableToSpan = this.pendingRequest.AddContentToSession(session, quickInfoContent);
			this.pendingRequest = null;
			return;
		}
		// With no pending request the null-coalescing gives true. If the old worker is still
		// alive, TryCancelWorker calls provider.a_2 and returns false, so this hover starts
		// nothing new.
		if (this.pendingRequest?.TryCancelWorker() ?? true)
		{
			CppParser parser = (this.host.LanguageService as LanguageServiceBridge)?.u2?.Parser as CppParser;
			if (parser != null)
			{
				ITextSnapshotLine containingLine = triggerPoint.GetContainingLine();
				// The column is the offset inside the line: a line starting at 120 with the
				// trigger at 127 gives e = 7.
				ExtendedInfoProvider provider = parser.x(new ExtendedInfoRequest
				{
					a = this.host,
					d = containingLine.LineNumber,
					e = triggerPoint.Position - containingLine.Start.Position,
					b = containingLine.Start.Position,
					c = this.host.i1.g
				});
				if (provider != null)
				{
					// The request is stored before its worker starts, so ReportResults can compare
					// itself with owner.pendingRequest.
					this.pendingRequest = new ExtendedQuickInfoRequest(this, provider, session, triggerPoint);
					this.pendingRequest.StartWorker(this.dispatcher);
				}
			}
		}
	}

	public void Dispose()
	{
	}

	private readonly IQuickInfoBroker broker;

	private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

	private CompletionHost host;

	private ITextBuffer buffer;

	private ExtendedQuickInfoRequest pendingRequest;

	private class ExtendedQuickInfoRequest
	{
		public object Content
		{
			get
			{
				return this.content;
			}
			private set
			{
				this.content = value;
			}
		}

		public ExtendedQuickInfoRequest(CppQuickInfoSource owner, ExtendedInfoProvider provider, IQuickInfoSession session, SnapshotPoint triggerPoint)
		{
			this.owner = owner;
			this.provider = provider;
			this.triggerPoint = session.GetTriggerPoint(owner.buffer);
			this.textView = session.TextView;
			this.snapshot = this.owner.buffer.CurrentSnapshot;
			this.trackMouse = session.TrackMouse;
		}

		public bool TryCancelWorker()
		{
			if (this.worker?.IsAlive != true)
			{
				return true;
			}
			this.provider.a_2();
			return false;
		}

		public void StartWorker(Dispatcher targetDispatcher)
		{
			this.worker = new Thread(() =>
			{
				try
				{
					this.Result = this.provider.b_2();
					// Result is written on the worker thread and read only after BeginInvoke runs
					// ReportResults on the source's dispatcher. If b_2 throws, nothing is posted.
					// The request then stays pending with null Content until a later hover finds
					// the worker dead and replaces it.
					targetDispatcher.BeginInvoke(new Action(this.ReportResults), new object[0]);
				}
				catch (Exception e)
				{
					Diagnostics2.h(e, "Extended QuickInfo failed");
				}
			});
			this.worker.Start();
		}

		public void ReportResults()
		{
			try
			{
				this.Content = this.Result?.l();
				if (this.Content != null)
				{
					IQuickInfoSession quickInfoSession = this.owner.broker.CreateQuickInfoSession(this.textView, this.triggerPoint, true);
					quickInfoSession.Start();
				}
				else if (this.owner.pendingRequest == this)
				{
					this.owner.pendingRequest = null;
				}
			}
			catch (Exception e)
			{
				Diagnostics2.h(e, "Failed to report results");
			}
		}

		public ITrackingSpan AddContentToSession(IQuickInfoSession session, IList<object> quickInfoContent)
		{
			if (this.Result != null && this.Content != null)
			{
				if (this.Content is FrameworkElement)
				{
					quickInfoContent.Add(new InteractiveQuickInfoContent
					{
						Content = this.Content
					});
				}
				else
				{
					quickInfoContent.Add(this.Content);
				}
				// The span is built on the snapshot captured when the request was created, so it
				// tracks later edits. Its start is Result.b() added to the start of the trigger
				// line: a line start of 120, b() = 4 and c() = 6 give the span 124 to 130.
				return this.snapshot.CreateTrackingSpan(this.Result.b() + this.triggerPoint.GetPoint(this.snapshot).GetContainingLine().Start.Position, this.Result.c(), SpanTrackingMode.EdgeExclusive);
			}
			return null;
		}

		private ExtendedInfoProvider provider;

		public QuickInfoResult Result;

		private readonly CppQuickInfoSource owner;

		private ITrackingPoint triggerPoint;

		private ITextView textView;

		private readonly ITextSnapshot snapshot;

		private bool trackMouse;

		private object content;

		private Thread worker;

		private class InteractiveQuickInfoContent : ContentControl, IInteractiveQuickInfoContent
		{
			public bool KeepQuickInfoOpen
			{
				get
				{
					return false;
				}
			}

			public bool IsMouseOverAggregated
			{
				get
				{
					return false;
				}
			}
		}
	}
}
