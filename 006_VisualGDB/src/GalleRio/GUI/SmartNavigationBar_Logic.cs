/*
 * Declares the navigation bar contract. Callers push the scope lists and the active position in.
 * The bar reports user choices back through scope, leaf, quick-button and go-to-line events. The
 * smart variant adds target lists and context such as the inclusion stack and timing data.
 */
using GalleRio.CppEngine;
using GalleRio.GUI;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace GalleRio.GUI
{
	/// <summary>
	/// A single quoted source line: the file, the line number and that line's text.
	/// </summary>
	public struct CodeQuote { public string FileName; public int LineNumber; public string LineContent; }

	public delegate void ScopeChangedEventHandler(IBaseNavigationBar bar, IScopeItem newScope);
	public delegate void LeafChangedEventHandler(IBaseNavigationBar bar, IScopeItem newScope, int newLeaf);

	public enum QuickButtonType { Go, CodeExplorer }
	public delegate void QuickButtonPressedHandler(IBaseNavigationBar bar, QuickButtonType type, ILeafItem selectedTargetItem);

	public interface IBaseNavigationBar : IDisposable
	{
		void SetScopeList(IEnumerable<IScopeItem> scopes, IViewConfiguration cfg);
		void UpdateActiveScope(int scope, int leaf);
		event ScopeChangedEventHandler SelectedScopeChanged;
		event LeafChangedEventHandler SelectedLeafChanged;
	}

	public interface ISmartNavigationBar : IBaseNavigationBar, IDisposable
	{
		event QuickButtonPressedHandler QuickButtonPressed;
		event GoToLineRequestedHandler GoToLineRequested;
		event Action ToggleCodeJumpsAnnotations;
		void SetTargetList(IEnumerable<ILeafItem> targetItems);
		/// <summary>
		/// Each inclusionStack entry pairs a file and line number with the text of that line.
		/// </summary>
		void SetContext(string fullProjectPath, string mainSourceFile, CodeQuote[] inclusionStack, byte[] timingReport);
		void SetClangFormatFile(string clangFormatFile);
	}
}
