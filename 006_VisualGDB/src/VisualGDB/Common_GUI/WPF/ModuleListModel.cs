using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.LinuxKernel;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// A checklist of the kernel's in-tree modules (by the names the kernel knows them under,
	/// with their paths in the kernel tree); the given names start checked. After OK,
	/// CheckedValues holds the names checked, in list order.
	/// </summary>
	internal class ModuleListModel : Form
	{
		readonly CheckedListBox _List = new CheckedListBox { CheckOnClick = true, IntegralHeight = false };
		readonly List<string> _Names = new List<string>();

		public ModuleListModel(string[] checkedNames, InTreeKernelModule[] modules)
		{
			Text = "Kernel modules";
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = MaximizeBox = ShowInTaskbar = false;
			ClientSize = new Size(480, 400);

			var selected = new HashSet<string>((checkedNames ?? new string[0]).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()), StringComparer.Ordinal);
			foreach (var module in modules ?? new InTreeKernelModule[0])
			{
				string name = module.EffectiveInternalName;
				if (string.IsNullOrEmpty(name) || _Names.Contains(name))
					continue;
				_Names.Add(name);
				_List.Items.Add(name + "  (" + module.PathRelativeToKernel + ")", selected.Remove(name));
			}
			// Names that the kernel no longer lists stay checked, so they are not lost silently.
			foreach (var name in selected)
			{
				_Names.Add(name);
				_List.Items.Add(name + "  (not found in the kernel tree)", true);
			}

			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
			_List.SetBounds(12, 12, 456, 340);
			_List.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			ok.SetBounds(312, 364, 75, 25);
			cancel.SetBounds(393, 364, 75, 25);
			Controls.AddRange(new Control[] { _List, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
		}

		/// <summary>
		/// The names of the checked modules.
		/// </summary>
		public string[] CheckedValues => _List.CheckedIndices.Cast<int>().Select(i => _Names[i]).ToArray();
	}
}
