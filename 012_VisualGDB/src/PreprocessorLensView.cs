using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using GalleRio.CppEngine;

/// <summary>
/// The Preprocessor Lens view: the selected code after preprocessing, one line of tokens per
/// source line, in the editor's colours. The language service reaches the view that is on screen
/// through Factory (set by whoever shows the tool window) and hands it the preprocessed tokens (RefreshPreview).
/// </summary>
public class PreprocessorLensView : UserControl
{
	/// <summary>Returns the view that preprocessing results go to, showing its window; null when there is none.</summary>
	public static Func<PreprocessorLensView> Factory;

	readonly RichTextBox _Text = new RichTextBox { ReadOnly = true, Dock = DockStyle.Fill, WordWrap = false, BorderStyle = BorderStyle.None };

	public PreprocessorLensView()
	{
		Text = "Preprocessor Lens";
		Controls.Add(_Text);
	}

	/// <summary>Shows the preprocessed tokens: each source line's tokens on one line, code in the normal colour and comments in the comment colour.</summary>
	public void RefreshPreview(CodeModel.CodeNode[] nodes, CodeVisualSettings visual, object languageService)
	{
		if (visual.TextEditorBackground != default(Color))
			_Text.BackColor = visual.TextEditorBackground;
		if (visual.CommandWindowFont != null)
			_Text.Font = visual.CommandWindowFont;

		_Text.Clear();
		if (nodes == null || nodes.Length == 0)
		{
			_Text.Text = "(the selection preprocesses to nothing)";
			return;
		}

		foreach (var line in nodes.Where(n => n.Valid).GroupBy(n => n.Line.LineNumber).OrderBy(g => g.Key))
		{
			bool first = true;
			foreach (var node in line)
			{
				if (!first)
					_Text.AppendText(" ");
				first = false;
				_Text.SelectionColor = node.IsCode ? Pick(visual.NormalText, ForeColor) : Pick(visual.Comment, Color.Green);
				_Text.AppendText(node.Value ?? "");
			}
			_Text.AppendText(Environment.NewLine);
		}
	}

	static Color Pick(Color preferred, Color fallback)
	{
		return preferred == default(Color) ? fallback : preferred;
	}
}
