/*
 * Sets the contract for a navigation bar built from scopes, where each scope carries its own
 * leaves. SetScopeList supplies the scopes together with an IViewConfiguration, and
 * UpdateActiveScope moves the selection. User choices come back through events that pass the bar
 * itself as the sender. ISmartNavigationBar adds a list of targets, quick buttons, go-to-line
 * requests, a toggle for code-jump annotations, and a context made of the project path, the main
 * source file, an inclusion stack of CodeQuote entries and a timing report.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using GalleRio.CppEngine;

namespace GalleRio.GUI
{
	public interface IBaseNavigationBar: IDisposable
	{
		void SetScopeList(IEnumerable<IScopeItem> scopes, IViewConfiguration cfg);
		/// <summary>
		/// Takes the scope and the leaf as plain ints, not as items.
		/// </summary>
		void UpdateActiveScope(int scope, int leaf);

		event ScopeChangedEventHandler SelectedScopeChanged;
		event LeafChangedEventHandler SelectedLeafChanged;
	}

	public interface ILeafItem: INotifyPropertyChanged
	{
		int ImageIndex { get;}
		string Text { get;}
		object Tag { get;}
	}

	/// <summary>
	/// A scope is itself a leaf item, so it has its own image index, text and tag besides its
	/// Leaves.
	/// </summary>
	public interface IScopeItem: ILeafItem, INotifyPropertyChanged
	{
		ILeafItem[] Leaves { get;}
	}

	/// <summary>
	/// One quoted source line: its file, its line number and its text. SetContext receives these as
	/// an array.
	/// </summary>
	public struct CodeQuote
	{
		public string FileName;
		public int LineNumber;
		public string LineContent;
	}

	/// <summary>
	/// Gives both the line and the column, so a handler can place the caret within the line.
	/// </summary>
	public delegate void GoToLineRequestedHandler(object sender, string file, int line, int col);

	public enum QuickButtonType
	{
		Go,
		CodeExplorer
	}

	/// <summary>
	/// selectedTargetItem has the same ILeafItem type that SetTargetList accepts.
	/// </summary>
	public delegate void QuickButtonPressedHandler(IBaseNavigationBar bar, QuickButtonType type, ILeafItem selectedTargetItem);
	public delegate void ScopeChangedEventHandler(IBaseNavigationBar bar, IScopeItem newScope);
	/// <summary>
	/// Passes the leaf as an int alongside its scope item. The scope event passes only the item.
	/// </summary>
	public delegate void LeafChangedEventHandler(IBaseNavigationBar bar, IScopeItem newScope, int newLeaf);
	public interface ISmartNavigationBar: IBaseNavigationBar, IDisposable
	{
		event QuickButtonPressedHandler QuickButtonPressed;
		event GoToLineRequestedHandler GoToLineRequested;
		event Action ToggleCodeJumpsAnnotations;

		void SetTargetList(IEnumerable<ILeafItem> targetItems);
		void SetContext(string fullProjectPath, string mainSourceFile, CodeQuote[] inclusionStack, byte[] timingReport);
		void SetClangFormatFile(string clangFormatFile);
	}
}
