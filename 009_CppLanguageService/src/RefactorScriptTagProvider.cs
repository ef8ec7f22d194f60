/*
 * Shows a smart tag that offers RefactorScripts for the symbol under the caret. Each location
 * event from the host resolves the symbol at that spot. When it differs from the last symbol, the
 * scripts registered for its kind are looked up, the previous tag is removed from the shared
 * backend, and a new tag covering the symbol is added. The tag exposes one group action whose
 * nested actions each run one script. Each script runs through a context that resolves the
 * symbol's data lazily and can insert generated text at the caret.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using MeldeTia.Tools;
using GalleRio;

class RefactorScriptTagProvider
{
	private readonly SourceFileSession parent;
	private readonly ISmartTagProvider2 sharedParent;
	private readonly IJalsaVioHost ssTagProvider;
	/// <summary>
	/// Symbol last seen at the caret, compared by reference, so repeated events at the same symbol
	/// do no work.
	/// </summary>
	private Navigator.SymbolInfo currentTag;
	/// <summary>
	/// Tag currently registered with the backend, or null when the current symbol has no scripts.
	/// </summary>
	private RefactorScriptTag currentOutlines;

	public RefactorScriptTagProvider(SourceFileSession p, ISmartTagProvider2 sp, IJalsaVioHost host)
	{
		this.parent = p;
		this.sharedParent = sp;
		ssTagProvider = host;
		ssTagProvider.Refreshed += SsTagProviderOnItemsChanged;
	}

	void SsTagProviderOnItemsChanged(object sender, ChangeEventArgs eventArgs)
	{
		try
		{
			// Only location events are handled; any other change kind leaves the current tag as it
			// is.
			ChangeEventArgs.LocationEventArgs info = eventArgs as ChangeEventArgs.LocationEventArgs;
			// Both the feature flag and the user setting must be on; otherwise the event is
			// ignored entirely.
			if (info != null && parent.ServiceObject.Features.EnableRefactorScript && parent.ServiceObject.Settings.Other.ShowRefactorScriptTags)
			{
				var newEntity = ssTagProvider.ProjectItem.Navigator.GetStableSymbolEntity(info.Location, true);

				if (!ReferenceEquals(newEntity, currentTag))
				{
					currentTag = newEntity;

					IErrorInfo[] scripts = null;
					if (newEntity != null)
					{
						// Scripts are matched by the symbol's kind, not by its name, so every
						// symbol of one kind gets the same list.
						scripts = parent.ServiceObject.RefactorScriptManager.FindByKind((LanguageTokenType)newEntity.Kind).NullIfEmpty();
					}

					// The old tag is kept only when it was built for the current entity with an
					// identical script list.
					if (currentOutlines?.HasSameScripts(scripts) ?? false)
					{
						return;
					}

					// The old tag is removed and dropped even when no new tag follows, so moving
					// to a symbol without scripts clears the tag.
					if (currentOutlines != null)
						sharedParent.Backend?.RemoveDynamicTag(currentOutlines);
					currentOutlines?.Dispose();
					currentOutlines = null;

					if (scripts != null)
					{
						currentOutlines = new RefactorScriptTag(this, newEntity, scripts);
						// The tag covers the symbol's stable span, converted to flat offsets.
						sharedParent.Backend.AddDynamicTag(currentOutlines, ConvertToSimpleSpan(newEntity));
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Failures are logged instead of propagating back into the host's event.
			parent.ServiceObject.LogException(ex, "when trying to handle smart tag outline event");
		}

	}

	/// <summary>
	/// Maps the symbol's start and end locations to flat indexes in the source text. For example,
	/// flat index 120 to 135 gives Start 120 and Length 15. With no project item, an empty span is
	/// returned.
	/// </summary>
	private FlatSpan ConvertToSimpleSpan(Navigator.SymbolInfo entity)
	{
		var doc = ssTagProvider.ProjectItem;
		if (doc == null)
			return new FlatSpan();
		int start = doc.sourceText.GetFlatIndex(entity.StableSpan.StartLocation);
		int end = doc.sourceText.GetFlatIndex(entity.StableSpan.EndLocation);
		return new FlatSpan() { Start = start, Length = end - start };
	}

	/// <summary>
	/// Context handed to the script window for one script run on one symbol; it also serves as its
	/// own code inserter.
	/// </summary>
	private class RefactorScriptRunContext : RefactorContext, ICodeInserter
	{
		private Navigator.SymbolInfo entity;
		private IErrorInfo script;
		private RefactorScriptTagProvider parent;
		private Value data;
		private readonly EvaluatorContext quoteResolver;

		public RefactorScriptRunContext(Navigator.SymbolInfo entity, IErrorInfo script, RefactorScriptTagProvider parent)
		{
			this.entity = entity;
			this.script = script;
			this.parent = parent;
			this.quoteResolver = parent.parent.CodeEngine.CreateSourceTextProvider();
		}

		public Value Data
		{
			get
			{
				// Resolved on first access and cached, so the lookup runs at most once per run
				// context.
				if (data == null)
				{
					var entities = parent.ssTagProvider.Translate(new[] { entity.Name });
					// Exactly one translated result is required; none or several is an error
					// naming the symbol.
					if (entities == null || entities.Length != 1)
						throw new Exception("Failed to query details for " + NameFormatter.FormatIdentifier(entity.Name, MemberFlags.None));
					this.data = entities[0];
				}

				return data;
			}
		}

		public ICodeInserter CodeInserter => this;
		public EvaluatorContext QuoteResolver => quoteResolver;
		public SourceSearch ScriptManager => parent.parent.ServiceObject.RefactorScriptManager;
		public IErrorInfo SelectedScript => script;

		public void InsertText(string message)
		{
			// Trailing whitespace, including the '\r' of CRLF text, is trimmed from each line, so
			// "a \r\nb" becomes "a" and "b".
			var lines = message.Split('\n').ArraySelect(x => x.TrimEnd());
			TextBufferUtilities.InsertLinesAtCaret(parent.parent.ServiceObject, parent.parent.FilePath, lines.ToArray(), true);
		}
	}

	/// <summary>
	/// Smart tag bound to one symbol and its script list; it holds no resources, so Dispose does
	/// nothing.
	/// </summary>
	private class RefactorScriptTag : IDynamicTagWithoutHighlighting, IUniversalSmartTag, IDisposable
	{
		RefactorScriptTagProvider parent;
		Navigator.SymbolInfo entity;
		IErrorInfo[] scripts;
		readonly IEnumerable<IUniversalSmartTagAction> actions;

		public RefactorScriptTag(RefactorScriptTagProvider parent, Navigator.SymbolInfo entity, IErrorInfo[] scripts)
		{
			this.parent = parent;
			this.entity = entity;
			this.scripts = scripts;
			actions = new[] { new RunScriptsGroupAction(this) };
		}

		public bool IsEphemeral => false;
		public IEnumerable<IUniversalSmartTagAction> Actions => actions;
		public void Dispose()
		{
		}

		public bool HasSameScripts(IErrorInfo[] refactorScripts)
		{
			// Matches only while this tag's symbol is still the provider's current symbol by
			// reference, and the new list holds the same scripts in the same order. A null list
			// never matches; the length test is a quick reject before SequenceEqual.
			return ReferenceEquals(entity, parent.currentTag) && refactorScripts != null && refactorScripts.Length == scripts.Length && refactorScripts.SequenceEqual(scripts);
		}

		private class RunScriptAction : IUniversalSmartTagAction
		{
			RefactorScriptTag parent;
			IErrorInfo script;

			public RunScriptAction(RefactorScriptTag parent, IErrorInfo script)
			{
				this.parent = parent;
				this.script = script;
			}

			public bool Enabled => true;
			/// <summary>
			/// The label is the script's details text, or else the file name of its title without
			/// the extension.
			/// </summary>
			public string Text => script.Details ?? PathUtilities.GetFileNameWithoutExtension(script.Title);
			public Image Image => null;
			public IUniversalSmartTagAction[] NestedActions => null;

			public void Invoke()
			{
				RefactorScriptWindow.Run(new RefactorScriptRunContext(parent.entity, script, parent.parent));
			}
		}

		private class RunScriptsGroupAction : IUniversalSmartTagAction
		{
			private readonly IUniversalSmartTagAction[] nestedActions;
			public RunScriptsGroupAction(RefactorScriptTag parent)
			{
				// One nested action per script, built once when the tag is created.
				nestedActions = parent.scripts.ArraySelect(x => new RunScriptAction(parent, x));
			}

			public bool Enabled => true;
			public string Text => "Run a RefactorScript...";
			public Image Image => null;
			public IUniversalSmartTagAction[] NestedActions => nestedActions;
			/// <summary>
			/// The group only opens its nested menu; invoking it does nothing.
			/// </summary>
			public void Invoke() { }
		}
	}
}
