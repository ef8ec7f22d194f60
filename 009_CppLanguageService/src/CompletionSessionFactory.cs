/*
 * Builds completion sessions for a C++ editor. One nested factory merges code snippet shortcuts
 * into an existing suggestion list, and another prepares #include header suggestions. A nested
 * list type gives snippet entries their own icon and description. Each factory receives its
 * context and span through SessionFactoryBase, and builds its result only when CreateSession is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

partial class CompletionSessionFactory : CompletionSourceBase, ICompletionSource
{
	class SnippetSessionFactory : SessionFactoryBase, ICompletionSessionFactory
	{
		private readonly CompletionList client;
		private readonly CodeCompletionList.CompletionTrigger trigger;
		private readonly DateTime creationTime;
		private readonly bool enableCppHelpers;

		public SnippetSessionFactory(CompletionContext log, CompletionList c, int start, int end, CodeCompletionList.CompletionTrigger p, DateTime t1 ,bool enableCppHeaderCompletions) : base(log, start, end)
		{
			client = c;
			trigger = p;
			creationTime = t1;
			enableCppHelpers = enableCppHeaderCompletions;
		}

		public CompletionResult CreateSession(Microsoft.VisualStudio.TextManager.Interop.IVsTextView v, int l, int c, CompletionRequest l2)
		{
			// Without a base list there is nothing to merge into, so no session is produced.
			if (client == null)
				return null;

			var csc = client;
			// Maps each accepted shortcut to its expansion. The map is passed on even when empty,
			// for example when snippets are disabled or the tagger is stale.
			Dictionary<string, Microsoft.VisualStudio.TextManager.Interop.VsExpansion> xpmap = new Dictionary<string, Microsoft.VisualStudio.TextManager.Interop.VsExpansion>();

			if (log.LanguageService.Settings.CodeCompletion.EnableCodeSnippets)
			{
				var engine = client.engine;
				if (engine.IsSemanticTaggerUpToDate())
				{
					try
					{
						using (var actxp = log.Logger.Begin("Merging code snippets into suggestion list"))
						{
							var vse = log.LanguageService.GetVsExpansionList();
							var xpl = new List<string>();
							if (vse != null)
								foreach (var xp in vse)
								{
									// Shortcuts beginning with "#" are skipped. A repeated
									// shortcut overwrites its map entry, while xpl keeps both
									// copies.
									if (xp.shortcut != null && !xp.shortcut.StartsWith("#"))
									{
										xpl.Add(xp.shortcut);
										xpmap[xp.shortcut] = xp;
									}
								}

							// A merged list is built only when at least one shortcut survives;
							// otherwise the original list is used unchanged.
							if (xpl.Count > 0)
								csc = new CompletionList(csc, xpl);
						}
					}
					catch (Exception ex)
					{
						// A failure while merging is only logged, and the unmerged list is still
						// returned, so completion keeps working.
						log.Logger.Log(ex, "while trying to merge code snippets with code suggestions");
					}
				}
			}

			return new CodeCompletionList(log, csc, pp, source, trigger, creationTime, xpmap, l2, enableCppHelpers);
		}
	}
	class HeaderSessionFactory : SessionFactoryBase, ICompletionSessionFactory
	{
		private readonly List<IncludeFileCompletionList.IncludeItem> defaultSuggestions;
		private readonly bool suggestProjectFilesRelative;
		private readonly bool enableQuotedHeaders;

		public HeaderSessionFactory(CompletionContext log, List<IncludeFileCompletionList.IncludeItem> headers, bool addQuotedHeaders, int start, int end, GalleRio.CppEngine.SuggestedHeaderFile[] additionalSuggestions) : base(log, start, end)
		{
			defaultSuggestions = headers;
			if (additionalSuggestions != null)
			{
				this.suggestProjectFilesRelative = true;
				// Extra suggestions go first, in their given order. Because defaultSuggestions is
				// the caller's headers list, the insert changes that list too. The relative flag
				// is set even when the array is empty.
				this.defaultSuggestions.InsertRange(0, additionalSuggestions.Select(x => new IncludeFileCompletionList.IncludeItem() { usesDecoration = false, text = x.FullPath, description = x.Name, suggestFullPathFirst = true }));
			}

			enableQuotedHeaders = addQuotedHeaders;
		}

		public CompletionResult CreateSession(Microsoft.VisualStudio.TextManager.Interop.IVsTextView v, int line, int c, CompletionRequest l)
		{
			return new IncludeFileCompletionList(log, defaultSuggestions, enableQuotedHeaders, pp, source, suggestProjectFilesRelative);
		}
	}
	partial class ExpansionListSource : SessionFactoryBase, ICompletionSessionFactory
	{
		class ExpansionListItemSource : ObjectCompletionList
		{
			public ExpansionListItemSource(CompletionContext log, int t, int a, List<object> arg, CompletionFilterSource fa) : base(log, t, a, arg, fa) { }
			public override int GetImageIndex(int issueIndex)
			{
				// An index past orderedSuggestions falls through to the base image lookup.
				if(issueIndex < orderedSuggestions.Count)
				{
					if (orderedSuggestions[issueIndex] is ExpansionItem)
						if ((orderedSuggestions[issueIndex] as ExpansionItem).Expansion.path != null)
							return Context.LanguageService.MapCustomImageIndex(CppLanguageService.CppLanguageServiceObject.CustomImageIndex.Snippet);
				}

				return base.GetImageIndex(issueIndex);
			}

			public override string GetDescriptionWithTips(int issueIndex, bool extended, out string text, out string uri, out EventHandler launch)
			{
				if (issueIndex < orderedSuggestions.Count)
				{
					if (orderedSuggestions[issueIndex] is ExpansionItem)
					{
						var xp = (orderedSuggestions[issueIndex] as ExpansionItem).Expansion;

						if (xp.path != null)
						{
							// The out parameters must be assigned before returning, and snippet
							// descriptions carry no link or launch action.
							text = null;
							uri = null;
							launch = null;
							return Context.LanguageService.BuildSnippetDescription(xp);
						}
					}
				}

				// Items that are not path-backed expansions, or indices out of range, use the base
				// description.
				return base.GetDescriptionWithTips(issueIndex, extended, out text, out uri, out launch);
			}
		}
	}
}
