/*
 * Represents a Code Explorer grid node that holds its display text, colored text blocks, icon and
 * flags. Changes to IsBold and the name raise PropertyChanged so that bindings refresh. Copying
 * walks a node and its SemanticTreeNode descendants, writing each node through DoCopy and
 * indenting one step per level. The resulting text goes to the clipboard, and if that fails the
 * user is offered a text file instead.
 */
using GalleRio.IntelliSense;
using MeldeTia.Tools;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	public class SemanticTreeNode : GridNode, INotifyPropertyChanged
	{
		/// <summary>
		/// Writes this node first, then its children one indent deeper, so a node A with child B
		/// gives "A" followed by an indented "B".
		/// </summary>
		private void CopyRecursively(TextCopyWriter writer, object context)
		{
			DoCopy(writer, context);
			if (Nodes.Count > 0)
				using (writer.Indent())
					foreach (SemanticTreeNode child in Nodes.OfType<SemanticTreeNode>())
						child.CopyRecursively(writer, context);
		}

		public void Copy(object context = null)
		{
			Copy(new SemanticTreeNode[] { this }, context);
		}

		/// <summary>
		/// One writer is shared by all nodes, so several roots are joined into one text in array
		/// order.
		/// </summary>
		public static void Copy(SemanticTreeNode[] nodes, object context = null)
		{
			TextCopyWriter writer = new TextCopyWriter();
			foreach (var n in nodes)
				n.CopyRecursively(writer, context);
			string text = writer.GetText();
			try
			{
				Clipboard.SetText(text);
			}
			catch
			{
				// If the clipboard call throws, the user is asked for a file instead, and
				// cancelling the dialog discards the text.
				var dlg = new Microsoft.Win32.SaveFileDialog() { Title = "Save selection", Filter = "Text files|*.txt" };
				if (dlg.ShowDialog() == true)
					File.WriteAllText(dlg.FileName, text);
			}
		}

		/// <summary>
		/// Subclasses can override this to write their own text; context is passed to it unchanged
		/// from Copy.
		/// </summary>
		protected virtual void DoCopy(TextCopyWriter writer, object context)
		{
			writer.WriteLine(Name);
		}


		public string Name { get => base.Text; }

		ColoredTextBlockCollection _Blocks;
		public virtual ColoredTextBlockCollection ColoredBlocks { get => _Blocks; }
		public GlobalSymbolIcon Icon { get; }
		public virtual bool IsFavorite { get; set; }
		public bool CanFavorite { get; }
		bool _IsBold;
		public bool IsBold { get { return _IsBold; } protected set { _IsBold = value; OnPropertyChanged(nameof(IsBold)); } }
		public string ExtraTag { get; protected set; }
		public CodeExplorerRelationType[] Relations { get; protected set; }
		/// <summary>
		/// ORs all relations together, so a node with relations X and Y yields X|Y, and one with
		/// none yields None.
		/// </summary>
		public CodeExplorerRelationType RelationMask { get { var rt = CodeExplorerRelationType.None; foreach (var r in Relations.EnsureNotNull()) rt |= r; return rt; } }
		public bool HasExplicitDefinition { get; protected set; }
		public SemanticTreeNode(string text, GlobalSymbolIcon icon, bool canFavorite = false)
			: base(text)
		{
			Icon = icon;
			CanFavorite = canFavorite;
			_Blocks = ColoredTextBlockCollection.MakeSimple(text);
		}

		public virtual INavigableItem[] Quotes { get; }
		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		/// <summary>
		/// Replaces the text and colored blocks together; when no blocks are passed, a simple
		/// collection is rebuilt from name so that both stay in step.
		/// </summary>
		protected void UpdateName(string name, ColoredTextBlockCollection blocks = null)
		{
			base.Text = name;
			_Blocks = blocks ?? ColoredTextBlockCollection.MakeSimple(name);
			OnPropertyChanged(nameof(Text));
			OnPropertyChanged(nameof(ColoredBlocks));
		}
	}
}
