using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GalleRio;
using VisualGDB.Backend.NewToolchainEngine;

/// <summary>
/// A drop-down of the toolchains installed on this computer that suit a build target (its
/// toolchain type and filter), with an optional button that opens the package manager on the
/// toolchains and lists them again afterwards.
/// </summary>
public class ToolchainSelectionControl : UserControl
{
	readonly ComboBox _Toolchains = new ComboBox();
	readonly Button _Manage = new Button();
	BuildTarget _Target;
	BSPEngine.ToolchainKey _Preferred;

	public ToolchainSelectionControl()
	{
		_Toolchains.DropDownStyle = ComboBoxStyle.DropDownList;
		_Toolchains.Dock = DockStyle.Fill;
		_Manage.Text = "Manage...";
		_Manage.Dock = DockStyle.Right;
		_Manage.Width = 80;
		_Manage.Click += OnManage;
		Controls.Add(_Toolchains);
		Controls.Add(_Manage);
		Size = new Size(400, 23);
	}

	/// <summary>
	/// A name for the control, kept for the form that hosts it.
	/// </summary>
	public string ControlName
	{
		get => Name;
		set => Name = value;
	}

	public bool ShowManageButton
	{
		get => _Manage.Visible;
		set => _Manage.Visible = value;
	}

	public ManagedToolchain SelectedToolchain => _Toolchains.SelectedItem as ManagedToolchain;

	/// <summary>
	/// Lists the toolchains for the target and selects the preferred one (matched by ID, and by
	/// version when it is given), or the first one.
	/// </summary>
	public void Initialize(BuildTarget target, BSPEngine.ToolchainKey preferred)
	{
		_Target = target;
		_Preferred = preferred;
		Reload();
	}

	void Reload()
	{
		var previous = SelectedToolchain?.Key;
		var toolchains = new InstalledToolchains().All
			.Where(t => _Target == null || t.Type == _Target.Type)
			.Where(t => _Target?.Filter == null || _Target.Filter(t))
			.ToArray();

		_Toolchains.BeginUpdate();
		try
		{
			_Toolchains.Items.Clear();
			_Toolchains.Items.AddRange(toolchains);
		}
		finally
		{
			_Toolchains.EndUpdate();
		}

		var wanted = previous ?? _Preferred;
		var match = toolchains.FirstOrDefault(t => t.Key.ID == wanted.ID && Equals(t.Key.Version, wanted.Version))
			?? toolchains.FirstOrDefault(t => t.Key.ID == wanted.ID);
		if (match != null)
			_Toolchains.SelectedItem = match;
		else if (toolchains.Length > 0)
			_Toolchains.SelectedIndex = 0;
	}

	void OnManage(object sender, EventArgs e)
	{
		try
		{
			HostHelpers.ShowWindowDialog(new VisualGDB.GUI.WPF.PackageManagerWindow(null, FixedPackageFilter.Toolchains, _Target?.Type ?? default(BSPEngine.ToolchainType)));
			Reload();
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, ex.Message, "Toolchains", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}
}
