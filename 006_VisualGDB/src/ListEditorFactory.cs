/*
 * Hands out an adapter that wraps a command set and lets its directory list be edited in a window.
 * The adapter forwards listing, insertion, removal and renaming to the wrapped set. Its SplitInto
 * opens the editor with two callbacks. One turns edited paths into paths relative to the base
 * directory with forward slashes. The other expands relative paths to full ones for display. Both
 * callbacks choose remote-style or local path rules depending on whether a valid remote host is
 * set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MeldeTia.Tools;

/// <summary>
/// Creates editors that let the user edit lists of directories.
/// </summary>
internal class ListEditorFactory : ArgumentModel.IResolver
{
	public ArgumentModel.IListEditor Resolve(BacktraceContext context, ArgumentModel.ICommandSet commands)
	{
		return new ListEditorAdapter(context, commands);
	}

	public static readonly ListEditorFactory Instance = new ListEditorFactory();

	class ListEditorAdapter : ArgumentModel.IListEditor, ArgumentModel.ICommandSet, ArgumentModel.IListValues
	{
		readonly BacktraceContext _Context;
		readonly ArgumentModel.ICommandSet _Commands;

		public ListEditorAdapter(BacktraceContext context, ArgumentModel.ICommandSet commands)
		{
			_Context = context;
			_Commands = commands;
		}

		public IEnumerable<ArgumentModel.INamed> Commands => _Commands.Commands;

		public ArgumentModel.INamed Find(ArgumentModel.INamed anchor, ExecutionMode mode, string text)
		{
			return _Commands.Find(anchor, mode, text);
		}

		public void SplitInto(ref string[] items, char separator)
		{
			// If the window returns null, the caller's array is left unchanged.
			items = VisualGDB.Common_GUI.WPF.ListEditWindow.Run("Edit Directories", VelmeNex.WPF.FilesAndLists.ExpandableListEditor.ListType.FolderWithRelFlag, items, separator, new ListEditorControl.EditingHandler(OnItemEdited), new ListEditorControl.TextTransformHandler(OnItemExpanded), _Context.RemoteHost, _Context.BaseDirectory) ?? items;
		}

		void OnItemEdited(object sender, ref string path, ListEditorControl.EditorState state)
		{
			// Only handled edits are made relative. Every path, handled or not, still has its
			// backslashes turned into forward slashes.
			if (state != null && state.Handled)
			{
				if (_Context.RemoteHost?.Valid ?? false)
				{
					// On a valid remote host only a leading slash counts as absolute, so local
					// rooting rules are not applied.
					if (path.StartsWith("/"))
						path = PathHelper.GetRelativePath(_Context.BaseDirectory, path, true);
				}
				else if (Path.IsPathRooted(path))
					path = PathUtils.GetRelativePath(_Context.BaseDirectory, path, false);
			}

			path = path.Replace('\\', '/');
		}

		void OnItemExpanded(object sender, ref string path)
		{
			if (_Context.RemoteHost?.Valid ?? false)
			{
				// Relative remote paths are joined to the base directory, and absolute ones are
				// left as they are.
				if (!path.StartsWith("/"))
				{
					path = PathHelper.Combine(_Context.BaseDirectory, path);
					return;
				}
			}
			else if (!Path.IsPathRooted(path))
				path = Path.Combine(_Context.BaseDirectory, path);
		}

		public string[] Names => _Commands.Names;

		public bool Contains(ArgumentModel.INamed item)
		{
			return _Commands.Contains(item);
		}

		public void SetNames(string[] names)
		{
			_Commands.SetNames(names);
		}
	}
}
