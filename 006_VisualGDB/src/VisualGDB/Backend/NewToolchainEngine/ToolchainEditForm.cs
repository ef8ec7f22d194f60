/*
 * Builds an eight-row label and field table and an OK/Cancel strip in code, then guesses every
 * field from the tool path passed to the constructor. OK closes the form only when the folder
 * exists and a name is given. GetLoadedToolchain turns the edited, trimmed fields into a Toolchain
 * wrapped with its folder, so it is meaningful only after RunDialog returns OK. The version boxes
 * start empty and are stored as null when left blank.
 */
using System;
using System.IO;
using System.Windows.Forms;
using BSPEngine;
using MeldeTia.Tools;

namespace VisualGDB.Backend.NewToolchainEngine
{
	/// <summary>
	/// Describes a third-party toolchain that has no toolchain.xml, starting from the gdb (or any
	/// other tool) the user located: the toolchain folder is two levels above the tool, the tools
	/// are in the tool's folder and share the tool's prefix ("arm-none-eabi-" of
	/// "arm-none-eabi-gdb.exe"), which also names the target. The user checks and corrects these,
	/// names the toolchain and picks its kind.
	/// </summary>
	public class ToolchainEditForm : Form
	{
		readonly TextBox _Name = new TextBox();
		readonly TextBox _Directory = new TextBox();
		readonly TextBox _BinaryDirectory = new TextBox();
		readonly TextBox _Prefix = new TextBox();
		readonly TextBox _Target = new TextBox();
		readonly TextBox _GCCVersion = new TextBox();
		readonly TextBox _GDBVersion = new TextBox();
		/// <summary>
		/// DropDownList lets the user only pick one of the listed kinds, never type free text.
		/// </summary>
		readonly ComboBox _Type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

		public ToolchainEditForm(string toolPath)
		{
			Text = "Describe the toolchain";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new System.Drawing.Size(520, 290);

			// Offers every kind except Unknown.
			foreach (ToolchainType type in Enum.GetValues(typeof(ToolchainType)))
				if (type != ToolchainType.Unknown)
					_Type.Items.Add(type);

			var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
			table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			// Labels take their natural width, and the fields take the rest of the row.
			table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			AddRow(table, "Toolchain name:", _Name);
			AddRow(table, "Kind:", _Type);
			AddRow(table, "Toolchain folder:", _Directory);
			AddRow(table, "Tools folder (relative):", _BinaryDirectory);
			AddRow(table, "Tool prefix:", _Prefix);
			AddRow(table, "Target (GNU triplet):", _Target);
			AddRow(table, "GCC version:", _GCCVersion);
			AddRow(table, "GDB version:", _GDBVersion);

			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36, Padding = new Padding(4) };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			var ok = new Button { Text = "OK" };
			// OK has no DialogResult, so OK_Click can keep the form open on bad input.
			ok.Click += OK_Click;
			buttons.Controls.Add(cancel);
			// With right-to-left flow, Cancel, added first, sits at the right edge, and OK sits to
			// its left.
			buttons.Controls.Add(ok);
			AcceptButton = ok;
			CancelButton = cancel;

			Controls.Add(table);
			Controls.Add(buttons);

			// Runs after all controls exist, so the guesses fill them.
			FillFromToolPath(toolPath);
		}

		static void AddRow(TableLayoutPanel table, string label, Control control)
		{
			// RowCount++ both yields the next free row index and grows the table by one row.
			int row = table.RowCount++;
			table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 8, 0) }, 0, row);
			control.Dock = DockStyle.Fill;
			table.Controls.Add(control, 1, row);
		}

		void FillFromToolPath(string toolPath)
		{
			if (string.IsNullOrEmpty(toolPath))
				return;
			string toolDirectory = Path.GetDirectoryName(toolPath);
			// The root is two levels above the tool. For example, C:\tc\bin\arm-none-eabi-gdb.exe
			// gives C:\tc. When the tool folder is already a drive root, GetDirectoryName returns
			// null and the tool folder itself is used.
			string root = Path.GetDirectoryName(toolDirectory) ?? toolDirectory;
			_Directory.Text = root;
			// The tools folder is stored relative to the root. For example, C:\tc\bin under C:\tc
			// gives "bin", and a tool sitting in the root itself gives an empty string.
			_BinaryDirectory.Text = toolDirectory != null && root != null && toolDirectory.Length > root.Length
				? toolDirectory.Substring(root.Length).TrimStart('\\', '/')
				: "";

			string tool = Path.GetFileNameWithoutExtension(toolPath);
			string prefix = "";
			// Only tools named with one of these three endings yield a prefix. For example,
			// arm-none-eabi-g++ gives "arm-none-eabi-", while a tool such as objdump leaves the
			// prefix empty.
			foreach (var suffix in new[] { "gdb", "gcc", "g++" })
			{
				if (tool.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
				{
					prefix = tool.Substring(0, tool.Length - suffix.Length);
					break;
				}
			}
			_Prefix.Text = prefix;
			// The target is the prefix without trailing dashes. With no prefix, the name falls
			// back to the root folder's name, e.g. "tc".
			string target = prefix.TrimEnd('-');
			_Target.Text = target;
			_Name.Text = string.IsNullOrEmpty(target) ? Path.GetFileName(root) : target;

			ToolchainType kind;
			// The kind is guessed from the target. Linux with android gives AndroidTool, other
			// linux gives Linux, mingw or cygwin gives Windows, and anything else, including an
			// empty target, gives Embedded. For example, arm-linux-androideabi gives AndroidTool.
			if (target.IndexOf("linux", StringComparison.OrdinalIgnoreCase) >= 0)
				kind = target.IndexOf("android", StringComparison.OrdinalIgnoreCase) >= 0 ? ToolchainType.AndroidTool : ToolchainType.Linux;
			else if (target.IndexOf("mingw", StringComparison.OrdinalIgnoreCase) >= 0 || target.IndexOf("cygwin", StringComparison.OrdinalIgnoreCase) >= 0)
				kind = ToolchainType.Windows;
			else
				kind = ToolchainType.Embedded;
			_Type.SelectedItem = kind;
		}

		void OK_Click(object sender, EventArgs e)
		{
			// Checks run in order: first an existing folder, then a name. The form stays open
			// after either failure.
			if (string.IsNullOrWhiteSpace(_Directory.Text) || !Directory.Exists(_Directory.Text))
			{
				MessageBox.Show(this, "Please specify an existing toolchain folder.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			if (string.IsNullOrWhiteSpace(_Name.Text))
			{
				MessageBox.Show(this, "Please name the toolchain.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// Shows the form; OK means the toolchain was described.
		/// </summary>
		public DialogResult RunDialog()
		{
			return ShowDialog();
		}

		/// <summary>
		/// The toolchain as described, in the folder given; null unless the form was accepted.
		/// </summary>
		public LoadedToolchain GetLoadedToolchain()
		{
			if (DialogResult != DialogResult.OK)
				return null;

			string target = _Target.Text.Trim();
			// An unselected kind falls back to Embedded. The ID is "local." plus the target, or
			// plus a sanitized form of the name when the target is empty; for example, target
			// arm-none-eabi gives local.arm-none-eabi.
			var toolchain = new Toolchain
			{
				ToolchainName = _Name.Text.Trim(),
				ToolchainType = _Type.SelectedItem is ToolchainType type ? type : ToolchainType.Embedded,
				GNUTargetID = target,
				Prefix = _Prefix.Text.Trim(),
				BinaryDirectory = _BinaryDirectory.Text.Trim(),
				GCCVersion = string.IsNullOrWhiteSpace(_GCCVersion.Text) ? null : _GCCVersion.Text.Trim(),
				GDBVersion = string.IsNullOrWhiteSpace(_GDBVersion.Text) ? null : _GDBVersion.Text.Trim(),
				ToolchainID = "local." + (string.IsNullOrEmpty(target) ? PathUtils.SanitizeName(_Name.Text.Trim(), PathUtils.NameKind.Identifier) : target),
			};
			// The folder comes from the edited folder box rather than the original tool path, so
			// the user's corrections take effect.
			return new LoadedToolchain(new ToolchainSource.Other(_Directory.Text.Trim()), toolchain);
		}
	}
}
