/*
 * Provides Peek Definition results for VisualKernel C/C++ buffers that carry a CompletionHost in
 * their property bag. When a peek session starts, the source maps the session's trigger point onto
 * the current snapshot, gets a CppAuthoringScope for that position from the host and adds one
 * PeekItem. The item acts as its own result source. FindResults runs the scope's go-to-definition
 * search with a reporter that forwards progress and cancellation. It then adds a single result
 * that opens either in the remote source editor or as an ordinary file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Threading;
using DiagnosticLogs;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using VisualGDB.Editors;

/// <summary>
/// This class implements a "Peek Definition" UI for symbols.
/// </summary>
[Export(typeof(IPeekableItemSourceProvider))]
[SupportsStandaloneFilesAttribute(true)]
[NameAttribute("VisualKernel Peekable Item Source Provider")]
[ContentTypeAttribute("C/C++ (VisualKernel)")]
public partial class CppPeekableItemSourceProvider : IPeekableItemSourceProvider
{
	/// <summary>
	/// Returns null for other content types, for buffers without a CompletionHost or with a null
	/// one, and when any step throws, in which case the exception is only logged.
	/// </summary>
	public IPeekableItemSource TryCreatePeekableItemSource(ITextBuffer textBuffer)
	{
		IPeekableItemSource result;
		try
		{
			string typeName = textBuffer.ContentType.TypeName;
			if (typeName != "C/C++ (VisualKernel)")
			{
				TraceLog.b("Not a CppEngine source. Skipping PeekableItemSource creation");
				result = null;
			}
			else if (textBuffer.Properties.ContainsProperty(typeof(CompletionHost)))
			{
				CompletionHost property = textBuffer.Properties.GetProperty<CompletionHost>(typeof(CompletionHost));
				if (property != null)
				{
					TraceLog.b("Creating PeekableItemSoruce for " + ((textBuffer != null) ? textBuffer.ToString() : null));
					result = new CppPeekableItemSource(property, textBuffer, this.a);
				}
				else
				{
					TraceLog.b("No source associated with " + ((textBuffer != null) ? textBuffer.ToString() : null) + ". Cannot create a peekable item source.");
					result = null;
				}
			}
			else
			{
				TraceLog.b("No backend client found. Could not create the PeekableItemSource");
				result = null;
			}
		}
		catch (Exception e)
		{
			TraceLog.h(e, "Failed to create a PeekableItemSource");
			result = null;
		}
		return result;
	}
}

internal partial class CppPeekableItemSource : IPeekableItemSource, IDisposable
{
	public CppPeekableItemSource(CompletionHost host, ITextBuffer buffer, IPeekResultFactory peekResultFactory)
	{
		this.host = host;
		this.buffer = buffer;
		this.c = peekResultFactory;
	}

	public void AugmentPeekSession(IPeekSession session, IList<IPeekableItem> peekableItems)
	{
		try
		{
			// If the session has no trigger point for this buffer, the call throws. The catch logs
			// the error and the session gets no item from this source.
			int position = session.GetTriggerPoint(this.buffer).GetPoint(this.buffer.CurrentSnapshot).Position;
			CppAuthoringScope info = this.host.n1(position);
			peekableItems.Add(new PeekItem(info, session.RelationshipName, this.c));
		}
		catch (Exception e)
		{
			TraceLog.h(e, "AugmentPeekSession() failed");
		}
	}

	public void Dispose()
	{
	}

	private CompletionHost host;

	private readonly ITextBuffer buffer;

	private partial class PeekItem : IPeekableItem, IPeekResultSource
	{
		/// <summary>
		/// The relationship takes the session's name for both its name and display name, so the
		/// item reports exactly the relationship it was asked for.
		/// </summary>
		public PeekItem(CppAuthoringScope scope, string relationshipName, IPeekResultFactory peekResultFactory)
		{
			this.scope = scope;
			this.c = peekResultFactory;
			this.Relationships = new IPeekRelationship[]
			{
				new PeekRelationship
				{
					DisplayName = relationshipName,
					Name = relationshipName
				}
			};
		}

		public string DisplayName
		{
			get
			{
				return "Peek Result";
			}
		}

		public IEnumerable<IPeekRelationship> Relationships { get; set; }

		/// <summary>
		/// Every relationship name maps to this same item.
		/// </summary>
		public IPeekResultSource GetOrCreateResultSource(string relationshipName)
		{
			return this;
		}

		public void FindResults(string relationshipName, IPeekResultCollection resultCollection, CancellationToken cancellationToken, IFindPeekResultsCallback callback)
		{
			try
			{
				CompletionResult.PeekSearchResult result = this.scope.g(VSConstants.VSStd97CmdID.GotoDefn, null, -1, -1, new PeekProgressReporter(callback, cancellationToken));
				SearchSpanInfo span = result.b;
				// A path containing "://" opens through the remote source file editor factory and
				// is marked writable, and any other path uses the plain overload. In both cases
				// the start of the range also serves as the identifier position, following the
				// parameter order of IPeekResultFactory.Create.
				if (result.c.Contains("://"))
				{
					resultCollection.Add(this.c.Create(new PeekResultDisplayInfo(result), default(ImageMoniker), result.c, span.a, span.b, span.d, span.e, span.a, span.b, span.d, span.e, false, typeof(RemoteSourceFileEditorFactory).GUID));
				}
				else
				{
					resultCollection.Add(this.c.Create(new PeekResultDisplayInfo(result), result.c, span.a, span.b, span.d, span.e, span.a, span.b));
				}
			}
			catch (Exception exception)
			{
				// Any exception from the search or from Create goes to the callback instead of
				// being thrown.
				callback.ReportFailure(exception);
			}
		}

		private CppAuthoringScope scope;

		private class PeekRelationship : IPeekRelationship
		{
			public string Name
			{
				get
				{
					return this.name;
				}
				set
				{
					this.name = value;
				}
			}

			public string DisplayName
			{
				get
				{
					return this.displayName;
				}
				set
				{
					this.displayName = value;
				}
			}

			private string name;

			private string displayName;
		}

		private class PeekResultDisplayInfo : IPeekResultDisplayInfo2, IPeekResultDisplayInfo, IDisposable
		{
			public PeekResultDisplayInfo(CompletionResult.PeekSearchResult result)
			{
				// Title keeps only the last path segment, so a path ending in src/main.c shows as
				// main.c. Path.GetFileName also splits on '/', so a path with "://" still gives
				// its last segment.
				this.Title = Path.GetFileName(result.c);
				this.Label = result.a;
			}

			public string Label
			{
				get
				{
					return this.label;
				}
				private set
				{
					this.label = value;
				}
			}

			public object LabelTooltip
			{
				get
				{
					return null;
				}
			}

			public string Title
			{
				get
				{
					return this.title;
				}
				private set
				{
					this.title = value;
				}
			}

			public object TitleTooltip
			{
				get
				{
					return null;
				}
			}

			public int StartIndexOfTokenInLabel
			{
				get
				{
					return this.startIndexOfToken;
				}
				set
				{
					this.startIndexOfToken = value;
				}
			}

			public int LengthOfTokenInLabel
			{
				get
				{
					return this.lengthOfToken;
				}
				set
				{
					this.lengthOfToken = value;
				}
			}

			public void Dispose()
			{
			}

			private string label;

			private string title;

			private int startIndexOfToken;

			private int lengthOfToken;
		}

		private class PeekProgressReporter : CompletionResult.ProgressCallback
		{
			public PeekProgressReporter(IFindPeekResultsCallback callback, CancellationToken cancellationToken)
			{
				this.callback = callback;
				this.cancellationToken = cancellationToken;
			}

			/// <summary>
			/// The stored token is a struct copy but still reflects its source, so a cancellation
			/// requested after construction shows here.
			/// </summary>
			public bool IsCancelled
			{
				get
				{
					return this.cancellationToken.IsCancellationRequested;
				}
			}

			public void ReportProgress(double progress)
			{
				// Progress is scaled to a whole percentage by truncation: 0.457 becomes 45 and 1.0
				// becomes 100.
				this.callback.ReportProgress((int)(progress * 100.0));
			}

			private IFindPeekResultsCallback callback;

			private readonly CancellationToken cancellationToken;
		}
	}
}
