using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The dialog that shows why a debug session could not start: a header, the error text, the
/// session's log under its marker line, further details, and a link to the help page.
/// </summary>
internal class DiagnosticsInfo : DialogBase
{
	/// <summary>
	/// title is the caption, header the line above the error; the log lines are shown after the
	/// marker line (such as "(gdb begin)"), then the detail lines.
	/// </summary>
	public DiagnosticsInfo(string title, string header, string message, string logMarker, string[] logLines, string helpUrl, string[] details)
	{
		Text = title;
		ClientSize = new Size(640, 440);
		FormBorderStyle = FormBorderStyle.Sizable;

		var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(8) };
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

		layout.Controls.Add(new Label { Text = header ?? "", AutoSize = true }, 0, 0);
		layout.Controls.Add(new TextBox { Text = message ?? "", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill }, 0, 1);

		var log = new System.Collections.Generic.List<string>();
		if ((logLines?.Length ?? 0) > 0)
		{
			log.Add(logMarker ?? "");
			log.AddRange(logLines);
		}
		if (details != null)
			log.AddRange(details);
		layout.Controls.Add(new TextBox { Lines = log.ToArray(), Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Font = new Font(FontFamily.GenericMonospace, 9), Dock = DockStyle.Fill }, 0, 2);

		if (!string.IsNullOrEmpty(helpUrl))
		{
			var link = new LinkLabel { Text = "Troubleshooting help: " + helpUrl, AutoSize = true };
			link.LinkClicked += (s, e) => Process.Start(helpUrl);
			layout.Controls.Add(link, 0, 3);
		}

		Controls.Add(layout);
		layout.BringToFront();
	}
}
