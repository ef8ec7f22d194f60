/*
 * Supplies Quick Info tooltips for buffers of the VisualKernel C/C++ content type that carry a
 * CodeSource whose backend client is available. Each request is answered in two passes that share
 * m_currentJob. On the first pass the symbol under the trigger point is parsed, and a background
 * thread fetches the extended content for it. When that thread finishes, the result is posted to
 * the dispatcher captured when the source was built, and that code opens a fresh Quick Info
 * session. Augmenting that new session finds the job already holding content, adds the content and
 * clears the job.
 */
using System.ComponentModel.Composition;
using System.Collections.Generic;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using System.Windows;
using System.Threading;
using System.Windows.Controls;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Windows.Threading;

[Export(typeof(IQuickInfoSourceProvider))]
[Name("VisualKernel QuickInfo Source")]
[ContentType("C/C++ (VisualKernel)")]
class CppQuickInfoSourceProvider : IQuickInfoSourceProvider {
    [Import]
    internal IQuickInfoBroker QuickInfoBroker { get; set; }


    #region IQuickInfoSourceProvider Members

    /// <summary>
    /// Returns null for another content type, for a buffer without a CodeSource, or when no backend
    /// client is available. Exceptions are logged and also yield null, so the editor simply gets no
    /// source.
    /// </summary>
    public IQuickInfoSource TryCreateQuickInfoSource(Microsoft.VisualStudio.Text.ITextBuffer buffer) {
        try {
            string contentType = buffer.ContentType.TypeName;

            if (contentType != "C/C++ (VisualKernel)") {
                Diagnostics2.References.LogError("Not a CppEngine source. Skipping QuickInfoSource creation");
                return null;
            }

            if (buffer.Properties.ContainsProperty(typeof(CodeSource))) {
                CodeSource src = buffer.Properties.GetProperty<CodeSource>(typeof(CodeSource));
                if ((src != null) && (src.IsBackendClientAvailable())) {
                    Diagnostics2.References.LogError("Creating QuickInfoSource for " + buffer);
                    return new CppQuickInfoSource(src, buffer, QuickInfoBroker);
                }

                Diagnostics2.References.LogError("No source associated with " + buffer + ". Cannot create a peekable item source.");
            } else {
                Diagnostics2.References.LogError("No backend client found. Could not create the PeekableItemSource");
            }
        } catch (Exception ex) {
            Diagnostics2.References.LogException(ex, "Failed to create a PeekableItemSource");
        }

        return null;
    }
    #endregion
}

class CppQuickInfoSource : IQuickInfoSource {
    #region Constructors
    public CppQuickInfoSource(CodeSource source, Microsoft.VisualStudio.Text.ITextBuffer buffer, IQuickInfoBroker quickInfoBroker) {
        m_provider = source;
        m_quickInfoBroker = quickInfoBroker;
        m_textBuffer = buffer;
    }
    #endregion

    private CodeSource m_provider;
    IQuickInfoBroker m_quickInfoBroker;
    private Microsoft.VisualStudio.Text.ITextBuffer m_textBuffer;
    private QuickInfoRequest m_currentJob;

    /// <summary>
    /// Captured on the thread that constructs this source, and ReportResults is later posted to it,
    /// so the new Quick Info session is opened on that thread rather than on the worker.
    /// </summary>
    private System.Windows.Threading.Dispatcher m_mainThread = System.Windows.Threading.Dispatcher.CurrentDispatcher;

    public void AugmentQuickInfoSession(Microsoft.VisualStudio.Language.Intellisense.IQuickInfoSession session, IList<Object> qiContent, out ITrackingSpan applicableToSpan) {
        applicableToSpan = null;
        // A null anywhere in this chain leaves Quick Info enabled; only an explicit
        // DisableQuickInfo setting suppresses it.
        CppLanguageService.CppLanguageServiceObject langSvc = (m_provider.LanguageService as DravidorLanguageService)?.Wrapper as CppLanguageService.CppLanguageServiceObject;
        if (langSvc?.Settings?.Other.DisableQuickInfo == true)
            return;

        SnapshotPoint triggerPoint = session.GetTriggerPoint(m_textBuffer.CurrentSnapshot).Value;
        if (ServiceHost.SettingsManager.GetInstance()?.ShuttingDown() ?? false)
            return;

        // Second pass: a finished job has content ready, so it is added to this session and the
        // job is dropped so that the next hover starts a fresh parse.
        if (m_currentJob?.Content != null) {
            applicableToSpan = m_currentJob.AddContentAndTrack(session, qiContent);
            m_currentJob = null;
            return;
        }

        // With no job, or with a job whose thread has ended, a new parse starts. If the previous
        // worker is still running, IsWorkerFinished cancels it, and this call adds nothing.
        if (m_currentJob?.IsWorkerFinished() ?? true) {
            TokenParser parser = (m_provider.LanguageService as DravidorLanguageService)?.Wrapper?.Parser as TokenParser;
            if (parser != null) {
                ITextSnapshotLine line = triggerPoint.GetContainingLine();
                // Column is the offset within the line: a trigger at position 130 on a line
                // starting at 120 gives column 10.
                TokenParser.ParseResult parseResult = parser.GetTypeSymbolAtPosition(new TokenParser.ParseRequest() { Source = m_provider, Line = line.LineNumber, Column = (triggerPoint.Position - (int)line.Start), LineContents = (int)line.Start, FileContents = m_provider.GetText() });
                if (parseResult != null) {
                    m_currentJob = new QuickInfoRequest(this, parseResult, session, triggerPoint);
                    m_currentJob.StartWorker(m_mainThread);
                }
            }
        }
    }

    /// <summary>
    /// One pending Quick Info lookup: the parse result, the worker thread that resolves it, and
    /// what is needed to reopen a session and place the tooltip span once content arrives.
    /// </summary>
    class QuickInfoRequest {
        public QuickInfoRequest(CppQuickInfoSource parent, TokenParser.ParseResult parseResult, Microsoft.VisualStudio.Language.Intellisense.IQuickInfoSession session, SnapshotPoint triggerPoint) {
            this.parent = parent;
            this.parseResult = parseResult;
            // Kept as a tracking point so the follow-up session can be opened at the same place
            // even if the buffer changes meanwhile.
            this.triggerPoint = session.GetTriggerPoint(parent.m_textBuffer);
            this.textView = session.TextView;
            // The applicable span is built on this snapshot, the one current when the request
            // started.
            this.mainSnapshot = parent.m_textBuffer.CurrentSnapshot;
            this.trackMouse = session.TrackMouse;
        }

        public TokenParser.QuickInfoProvider contentSource;
        readonly CppQuickInfoSource parent;
        ITrackingPoint triggerPoint;
        TokenParser.ParseResult parseResult;
        System.Threading.Thread currentThreadOrNull;
        ITextView textView;
        readonly ITextSnapshot mainSnapshot;
        bool trackMouse;

        /// <summary>
        /// Wraps WPF element content; both flags are false, so the tooltip is not held open while
        /// the mouse is over it.
        /// </summary>
        class InteractiveQuickInfoContent : ContentControl, IInteractiveQuickInfoContent {
            public bool KeepQuickInfoOpen { get { return false; } }
            public bool IsMouseOverAggregated { get { return false; } }
        }

        #region Retrieve the content (in a separate thread)
        public void StartWorker(Dispatcher dispatcher) {
            // If retrieval throws, ReportResults is never posted and Content stays null. The dead
            // thread then makes IsWorkerFinished return true, which lets the next hover start
            // over.
            currentThreadOrNull = new Thread(delegate() {
                try {
                    contentSource = parseResult.RetrieveExtendedQuickInfo();
                    dispatcher.BeginInvoke(new Action(ReportResults));
                } catch (Exception ex) {
                    Diagnostics2.Reporter.LogException(ex, "Extended QuickInfo failed");
                }
            });

            currentThreadOrNull.Start();
        }
        public bool IsWorkerFinished() {
            if (currentThreadOrNull?.IsAlive != true)
                return true;
            parseResult.Cancel();
            return false;
        }
        #endregion

        #region Report the content to VisualStudio
        public object Content { get; private set; }
        /// <summary>
        /// Runs on the captured dispatcher. Non-null content opens a new mouse-tracking session,
        /// and that session re-enters AugmentQuickInfoSession and takes the content branch. With no
        /// content the job is cleared, but only if it is still the current one, so a newer request
        /// is left alone.
        /// </summary>
        public void ReportResults() {
            try {
                Content = contentSource?.GetContent();
                if (Content != null) {
                    Microsoft.VisualStudio.Language.Intellisense.IQuickInfoSession session = parent.m_quickInfoBroker.CreateQuickInfoSession(textView, triggerPoint, true);
                    session.Start();
                } else {
                    if (parent.m_currentJob == this)
                        parent.m_currentJob = null;
                }
            } catch (Exception ex) {
                Diagnostics2.Reporter.LogException(ex, "Failed to report results");
            }
        }
        public ITrackingSpan AddContentAndTrack(Microsoft.VisualStudio.Language.Intellisense.IQuickInfoSession session, IList<object> qiContent) {
            if (contentSource != null && Content != null) {
                if (Content is System.Windows.FrameworkElement) {
                    qiContent.Add(new InteractiveQuickInfoContent() { Content = Content });
                } else qiContent.Add(Content);
                // The start offset is relative to the trigger line. An offset of 4 on a line
                // starting at 200 with length 6 gives the span 204..210. EdgeExclusive keeps
                // typing at either edge from widening the span.
                return mainSnapshot.CreateTrackingSpan(contentSource.GetStartOffset() + (int)triggerPoint.GetPoint(mainSnapshot).GetContainingLine().Start, contentSource.GetLength(), SpanTrackingMode.EdgeExclusive);
            }
            return null;
        }

        #endregion
    }

    public void Dispose() {
    }
}
