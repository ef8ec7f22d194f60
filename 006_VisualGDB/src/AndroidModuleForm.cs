using System;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.Android;

/// <summary>
/// Asks for a new module of an Android.mk file: its name (LOCAL_MODULE) and what it builds
/// (a shared or static library or an executable, built or prebuilt).
/// </summary>
internal class AndroidModuleForm : BaseForm2
{
	readonly TextBox _Name = new TextBox();
	readonly ComboBox _Type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
	readonly Button _OK = new Button { Text = "OK", DialogResult = DialogResult.OK };
	readonly Button _Cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };

	public AndroidModuleForm()
	{
		Text = "New Android module";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		StartPosition = FormStartPosition.CenterParent;
		ClientSize = new System.Drawing.Size(360, 128);

		var nameLabel = new Label { Text = "Module name:", Left = 12, Top = 15, Width = 90 };
		_Name.SetBounds(110, 12, 238, 20);
		var typeLabel = new Label { Text = "Module type:", Left = 12, Top = 47, Width = 90 };
		_Type.SetBounds(110, 44, 238, 21);
		foreach (AndroidModuleType type in Enum.GetValues(typeof(AndroidModuleType)))
			_Type.Items.Add(type);
		_Type.SelectedItem = AndroidModuleType.BUILD_SHARED_LIBRARY;
		_OK.SetBounds(192, 92, 75, 23);
		_Cancel.SetBounds(273, 92, 75, 23);
		_OK.Click += OnOK;

		Controls.AddRange(new Control[] { nameLabel, _Name, typeLabel, _Type, _OK, _Cancel });
		AcceptButton = _OK;
		CancelButton = _Cancel;
	}

	/// <summary>The name typed for the module (LOCAL_MODULE).</summary>
	public string ModuleName => _Name.Text.Trim();

	/// <summary>What the module builds.</summary>
	public AndroidModuleType OutputType => _Type.SelectedItem is AndroidModuleType type ? type : AndroidModuleType.BUILD_SHARED_LIBRARY;

	void OnOK(object sender, EventArgs e)
	{
		// A module name becomes a make identifier: letters, digits, '_', '-' and '.'.
		string name = ModuleName;
		if (name == "" || name.Any(c => !char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '.'))
		{
			MessageBox.Show(this, "Please enter a module name made of letters, digits, '_', '-' and '.'.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			DialogResult = DialogResult.None;
		}
	}
}
