/*
 * Hosts a WPF wizard page controller inside a Windows Forms wizard page by placing the
 * controller's control in a docked ElementHost. Activation, commit, validation and finish-button
 * queries are forwarded to the controller. Controller events drive the form page: validity changes
 * call NotifyInputsChanged, visibility changes re-run ShowHideAdvancedSettings, and enabled-state
 * changes are mirrored.
 */
using VisualGDB.WPF.Wizards;

internal class WpfWizardPageAdapter : WizardPage
{
	private WPFWizardPageController _Controller;
	private System.ComponentModel.IContainer components;
	private System.Windows.Forms.Integration.ElementHost elementHost1;

	public WpfWizardPageAdapter(WPFWizardPageController controller)
	{
		InitializeComponent();
		_Controller = controller;
		elementHost1.Child = controller.Control;
		controller.InputsValidChanged += c => NotifyInputsChanged();
		controller.PageVisibilityChanged += () => ShowHideAdvancedSettings();
		Text = controller.Title;
		PageEnabled = controller.PageEnabled;
		controller.PageEnabledChanged += c => PageEnabled = controller.PageEnabled;
	}

	public override bool PageEnabled
	{
		get { return base.PageEnabled; }
		// The value is assigned to the base page first and then to the controller, keeping both
		// sides equal.
		set { _Controller.PageEnabled = base.PageEnabled = value; }
	}

	/// <summary>
	/// A page activation becomes PreparePage, and a data commit becomes CommitPage.
	/// </summary>
	public override void OnStepChanged(PageBase.ActivationMode activationMode)
	{
		_Controller.PreparePage(activationMode);
	}

	public override void OnDataChanged(PageBase.CommitMode commitMode)
	{
		_Controller.CommitPage(commitMode);
	}

	public override string CheckInputsAndReturnErrorIfAny()
	{
		return _Controller.CheckInputsAndReturnErrorIfAny();
	}

	public override bool AlwaysShowFinishButton
	{
		get { return _Controller.AlwaysShowFinishButton(); }
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.elementHost1 = new System.Windows.Forms.Integration.ElementHost();
		this.SuspendLayout();
		// 
		// elementHost1
		// 
		this.elementHost1.Dock = System.Windows.Forms.DockStyle.Fill;
		this.elementHost1.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.elementHost1.Location = new System.Drawing.Point(3, 3);
		this.elementHost1.Name = "elementHost1";
		this.elementHost1.Size = new System.Drawing.Size(418, 354);
		this.elementHost1.TabIndex = 0;
		this.elementHost1.Text = "elementHost1";
		this.elementHost1.Child = null;
		// 
		// WPFWizardPageAdapter
		// 
		this.Controls.Add(this.elementHost1);
		this.Name = "WPFWizardPageAdapter";
		this.ResumeLayout(false);
	}
}
