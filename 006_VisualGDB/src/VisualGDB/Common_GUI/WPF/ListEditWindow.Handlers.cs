using System.Linq;
using VelmeNex.WPF.FilesAndLists;
using ZalmeZa.Commands;

namespace VisualGDB.Common_GUI.WPF
{
	public partial class ListEditWindow
	{
		/// <summary>
		/// Edits a list of paths: each stored item goes through expand before it is shown (a
		/// relative path becomes a full one), and each item of the edited list through edited before
		/// it is returned, with Handled set when the list stores relative paths by default
		/// (FolderWithRelFlag). Folders are browsed on the host when one is given. Returns null
		/// when the dialog is cancelled.
		/// </summary>
		public static string[] Run(string title, ExpandableListEditor.ListType type, string[] items, char separator, ListEditorControl.EditingHandler edited, ListEditorControl.TextTransformHandler expand, RemoteHostSettings host, string baseDirectory)
		{
			var wnd = new ListEditWindow { Title = title };
			if (RemoteHostSettings.IsValid(host))
				RemoteFSAccessor.RegisterFSAccessor(wnd.Resources, host, null);

			string[] shown = (items ?? new string[0]).Select(item =>
			{
				string value = item;
				expand?.Invoke(wnd, ref value);
				return value;
			}).ToArray();

			wnd.editor.Type = type;
			wnd.editor.Separator = separator;
			wnd.editor.Array = new ExpandableListEditor.ArrayWrapper(shown);
			wnd.editor.IsExpanded = true;
			if (wnd.ShowDialog() != true)
				return null;

			var state = new ListEditorControl.EditorState { Handled = type == ExpandableListEditor.ListType.FolderWithRelFlag };
			return (wnd.editor.Array?.Data ?? new string[0]).Select(item =>
			{
				string value = item;
				edited?.Invoke(wnd, ref value, state);
				return value;
			}).ToArray();
		}
	}
}
