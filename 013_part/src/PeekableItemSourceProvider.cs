/*
 * Lets Peek Definition work in VisualKernel C/C++ buffers that carry a CodeSource. The exported
 * provider builds one peek source per buffer. On each peek session the source parses the code at
 * the trigger position and adds a single PeekItem holding the resulting scope. That item serves as
 * its own result source: when Visual Studio asks for results, it resolves go-to-definition through
 * the scope, forwarding progress and cancellation through FindResultsProgress, and adds one result
 * pointing at the definition. Paths containing "://" open through the remote source file editor
 * factory; other paths open as ordinary files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Imaging.Interop;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using System.Threading;
using VisualStd = Microsoft.VisualStudio.VSConstants.VSStd97CmdID;
using VisualGDB.Editors;

[Export(typeof(IPeekableItemSourceProvider))]
[ContentType("C/C++ (VisualKernel)")]
[Name("VisualKernel Peekable Item Source Provider")]
[SupportsStandaloneFiles(true)]
public partial class CppPeekableItemSourceProvider : IPeekableItemSourceProvider {
    #region Constructor
    /// <summary>
    /// Unlike the Quick Info provider, this one does not check for a backend client. It returns
    /// null for another content type or a missing CodeSource, and exceptions are logged and also
    /// yield null.
    /// </summary>
    public IPeekableItemSource TryCreatePeekableItemSource(Microsoft.VisualStudio.Text.ITextBuffer buffer) {
        try {
            string contentType = buffer.ContentType.TypeName;

            if (contentType != "C/C++ (VisualKernel)") {
                Diagnostics2.References.LogError("Not a CppEngine source. Skipping PeekableItemSource creation");
                return null;
            }

            if (buffer.Properties.ContainsProperty(typeof(CodeSource))) {
                CodeSource src = buffer.Properties.GetProperty<CodeSource>(typeof(CodeSource));
                if (src != null) {
                    Diagnostics2.References.LogError("Creating PeekableItemSoruce for " + buffer);
                    return new CppPeekableItemSource(src, buffer, PeekResultFactory);
                }

                Diagnostics2.References.LogError("No source associated with " + buffer + ". Cannot create a peekable item source.");
            } else {
                Diagnostics2.References.LogError("No backend client found. Could not create the PeekableItemSource");
            }
        } catch(Exception ex) {
            Diagnostics2.References.LogException(ex, "Failed to create a PeekableItemSource");
        }
        return null;
    }
    #endregion
}

internal partial class CppPeekableItemSource : IPeekableItemSource {
    private CodeSource m_provider;
    private readonly Microsoft.VisualStudio.Text.ITextBuffer m_buffer;

    public CppPeekableItemSource(CodeSource provider, Microsoft.VisualStudio.Text.ITextBuffer buffer, IPeekResultFactory peekResultFactory) {
        m_provider = provider;
        m_buffer = buffer;
        PeekResultFactory = peekResultFactory;
    }
    public void AugmentPeekSession(IPeekSession session, IList<IPeekableItem> peekableItems) {
        try {
            // Maps the session's trigger point onto the current snapshot to get the absolute
            // character offset that the parser expects.
            int pos = session.GetTriggerPoint(m_buffer).GetPoint(m_buffer.CurrentSnapshot).Position;
            CodeMapAuthoringScope basicInfo = m_provider.ParseSourceAt(pos);
            // Adds one item per session. If parsing throws, nothing is added and the session shows
            // no peekable item.
            peekableItems.Add(new PeekItem(basicInfo, session.RelationshipName, PeekResultFactory));
        } catch (Exception ex) {
            Diagnostics2.References.LogException(ex, "AugmentPeekSession() failed");
        }
    }

    public void Dispose() {
    }

    private partial class PeekItem : IPeekableItem, IPeekResultSource {
        private CodeMapAuthoringScope basicInfo;
        private IEnumerable<IPeekRelationship> rel;

        public PeekItem(CodeMapAuthoringScope basicInfo, string callerName, IPeekResultFactory peekResultFactory) {
            this.basicInfo = basicInfo;
            this.PeekResultFactory = peekResultFactory;
            // The item exposes one relationship, named after the session's own relationship, so it
            // answers whatever relationship the session was opened for.
            Relationships = new IPeekRelationship[] { new PeekRelationship() { DisplayName = callerName, Name = callerName } };
        }

        public string DisplayName => "Peek Result";

        public IEnumerable<IPeekRelationship> Relationships {
            get { return rel; }
            set { rel = value; }
        }

        /// <summary>
        /// The same object serves every relationship name, so results always come from the one
        /// parsed scope.
        /// </summary>
        public IPeekResultSource GetOrCreateResultSource(string relationshipName) {
            return this;
        }

        /// <summary>
        /// Failures, including a failed go-to resolution, are passed to the callback rather than
        /// thrown, so the peek window can show the error.
        /// </summary>
        public void FindResults(string relationshipName, IPeekResultCollection resultCollection, CancellationToken cancellationToken, IFindPeekResultsCallback findCallback) {
            try {
                CommandSupport.GoToResult extInfo = basicInfo.ResolveGoTo(VisualStd.GotoDefn, null, -1, -1, new FindResultsProgress(findCallback, cancellationToken));
                CommentSpanState loc = extInfo.DefnLocation;

                // In the remote overload the definition span is passed twice, as the span to show
                // and as the identifying span. The result is not read-only and opens in the editor
                // with the given factory GUID. The local overload takes only the start of the
                // definition as its identifying position.
                if (extInfo.RemoteOrStandaloneFilePath.Contains("://"))
                    resultCollection.Add(PeekResultFactory.Create(new PeekResultDisplay(extInfo), default(ImageMoniker), extInfo.RemoteOrStandaloneFilePath, loc.StartLine, loc.StartColumn, loc.EndLine, loc.EndColumn, loc.StartLine, loc.StartColumn, loc.EndLine, loc.EndColumn, false, typeof(RemoteSourceFileEditorFactory).GUID));
                else
                    resultCollection.Add(PeekResultFactory.Create(new PeekResultDisplay(extInfo), extInfo.RemoteOrStandaloneFilePath, loc.StartLine, loc.StartColumn, loc.EndLine, loc.EndColumn, loc.StartLine, loc.StartColumn));
            } catch (Exception ex) {
                findCallback.ReportFailure(ex);
            }
        }

        private class PeekRelationship : IPeekRelationship {
            public string Name { get; set; }

            public string DisplayName { get; set; }
        }
        private class PeekResultDisplay : IPeekResultDisplayInfo2, IPeekResultDisplayInfo {
            private string label;
            private string title;
            private int startIndexOfTokenInLabel;
            private int lengthOfTokenInLabel;

            /// <summary>
            /// Title shows only the file name, and Label shows the fully qualified name. The token
            /// index and length stay 0 unless set from outside.
            /// </summary>
            public PeekResultDisplay(CommandSupport.GoToResult info) {
                Title = Path.GetFileName(info.RemoteOrStandaloneFilePath);
                Label = info.FQName;
            }
            #region IPeekResultDisplayInfo Members

            public string Label {
                get { return label; }
                private set { label = value; }
            }
            public object LabelTooltip { get { return null; } }

            public string Title {
                get { return title; }
                private set { title = value; }
            }

            public object TitleTooltip { get { return null; } }

            public int StartIndexOfTokenInLabel {
                get { return startIndexOfTokenInLabel; }
                set { startIndexOfTokenInLabel = value; }
            }

            public int LengthOfTokenInLabel {
                get { return lengthOfTokenInLabel; }
                set { lengthOfTokenInLabel = value; }
            }

            public void Dispose() {
            }
            #endregion
        }

        private class FindResultsProgress : CommandSupport.GoToRequest {
            private IFindPeekResultsCallback receiver;
            private readonly CancellationToken ct;

            public FindResultsProgress(IFindPeekResultsCallback receiver, CancellationToken ct) {
                this.receiver = receiver;
                this.ct = ct;
            }

            /// <summary>
            /// Polled by the go-to resolver so that closing the peek window stops a long lookup.
            /// </summary>
            public bool CancelRequested => ct.IsCancellationRequested;

            public void ReportPercent(double progress) {
                // Converts a fraction to a whole percentage, truncating: 0.375 reports 37.
                receiver.ReportProgress((int)(progress * 100));
            }
        }
    }
}
