/*
 * Edits a set of GDB settings through checkboxes, one combo box and one text box. The IsScaled
 * property converts both ways: its getter builds a fresh settings object from the controls, and
 * its setter pushes an object's values into them. Every control's change event is wired to
 * ShareSettingChanged, which raises SettingsChanged with ProjectOptionFlags.None. As a result,
 * loading settings through the setter also fires the event once for each control whose value
 * actually changes. The entry-breakpoint checkbox decides whether its text box is enabled and
 * whether its text is saved.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Settings editors allowing adjust advanced project settings.
/// </summary>
public class GdbSettingsEditor : DpiAwareUserControl
{
	/// <summary>
	/// Height right after InitializeComponent, which is the designer size of 257, read before any
	/// later resizing.
	/// </summary>
	int _desiredHeight;
	/// <summary>
	/// Backing delegate for SettingsChanged; it stays null while nobody is subscribed.
	/// </summary>
	SettingsChangedHandler _changed;
	IContainer components;

	CheckBox _chbIgnoreSpuriousStops;
	GroupBox _groupBox1;
	CheckBox _appleExtensions;
	CheckBox _chbBackgroundExecution;
	CheckBox _chbMakeLogFile;
	CheckBox _chbRelativePaths;
	ComboBox _comboBoxExitAction;
	Label label1;
	CheckBox _cbDisableDisassembler;
	CheckBox _chbExamineMemoryWithX;
	TextBox _textEntry;
	CheckBox _chbEntryBreakpoint;
	CheckBox _chbRawRegisterValues;
	ToolTip _tooltip;
	CheckBox _cbSmartStepping;
	CheckBox _cbDisableSignals;
	CheckBox _chbForceSingleThreaded;

	/// <summary>
	/// How much space this control would like to occupy to render itself properly.
	/// </summary>
	public int InitialHeight
	{
		get { return _desiredHeight; }
	}

	/// <summary>
	/// Current settings.
	/// </summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public VisualGDBProjectHelpers.GDBSettings IsScaled
	{
		get
		{
			// A new object on every read, so editing the returned object does not change the
			// controls.
			var settings = new VisualGDBProjectHelpers.GDBSettings();
			settings.FilterSpuriousStoppedNotifications = _chbIgnoreSpuriousStops.Checked;
			settings.ForceSingleThreadedMode = _chbForceSingleThreaded.Checked;
			settings.UseAppleExtensions = _appleExtensions.Checked;
			settings.CanAcceptCommandsWhileRunning = _chbBackgroundExecution.Checked;
			settings.MakeLogFile = _chbMakeLogFile.Checked;
			settings.UseRelativePathsOnly = _chbRelativePaths.Checked;
			// With no selection (-1), ExitAction keeps whatever the GDBSettings constructor gave
			// it. Otherwise the item index is cast straight to the enum, so item order must match
			// enum order: index 2 gives (ExitAction)2.
			if (_comboBoxExitAction.SelectedIndex != -1)
			{
				settings.ExitAction = (VisualGDBProjectHelpers.ExitAction)_comboBoxExitAction.SelectedIndex;
			}
			settings.DisableDisassembly = _cbDisableDisassembler.Checked;
			settings.ExamineMemoryWithXCommand = _chbExamineMemoryWithX.Checked;
			// With the checkbox cleared, an empty string is saved even if the text box still holds
			// text.
			settings.StepIntoNewInstanceEntry = _chbEntryBreakpoint.Checked ? _textEntry.Text : "";
			settings.ExamineRegistersInRawFormat = _chbRawRegisterValues.Checked;
			settings.EnableSmartStepping = _cbSmartStepping.Checked;
			settings.DisableSignals = _cbDisableSignals.Checked;

			return settings;
		}
		set
		{
			// A null value is ignored, and the controls keep their current state.
			if (value == null)
				return;
			// checkbox controls
			_chbIgnoreSpuriousStops.Checked = value.FilterSpuriousStoppedNotifications;
			_chbForceSingleThreaded.Checked = value.ForceSingleThreadedMode;
			_appleExtensions.Checked = value.UseAppleExtensions;
			_chbBackgroundExecution.Checked = value.CanAcceptCommandsWhileRunning;
			_chbMakeLogFile.Checked = value.MakeLogFile;
			_chbRelativePaths.Checked = value.UseRelativePathsOnly;
			_cbDisableDisassembler.Checked = value.DisableDisassembly;
			_chbExamineMemoryWithX.Checked = value.ExamineMemoryWithXCommand;
			// The combo box has four items, so the enum value must be 0 to 3; any other index
			// makes ComboBox throw.
			_comboBoxExitAction.SelectedIndex = (int)value.ExitAction;

			_chbRawRegisterValues.Checked = value.ExamineRegistersInRawFormat;
			_cbSmartStepping.Checked = value.EnableSmartStepping;
			_cbDisableSignals.Checked = value.DisableSignals;
			
			// Entry point
			if (String.IsNullOrEmpty(value.StepIntoNewInstanceEntry))
			{
				// Clearing the checkbox leaves the old text in the box; the getter then ignores
				// it.
				_chbEntryBreakpoint.Checked = false;
			}
			else
			{
				// Checking the box fires _chbEntryBreakpoint_CheckedChanged, which enables the
				// text box before its text is set.
				_chbEntryBreakpoint.Checked = true;
				_textEntry.Text = value.StepIntoNewInstanceEntry;
			}
		}
	}

	/// <summary>
	/// Sets control to read-only mode.
	/// </summary>
	[DefaultValue(false)]
	public bool EntryBreakpointDisabled
	{
		get { return !_chbEntryBreakpoint.Enabled; }
		set
		{
			_chbEntryBreakpoint.Enabled = _textEntry.Enabled = !value;
		}
	}

	#region ctor
	public GdbSettingsEditor()
	{
		InitializeComponent();

		_desiredHeight = this.Height;
		// Fills the controls with defaults before any outside handler can subscribe, so no
		// notification leaves the control.
		IsScaled = new VisualGDBProjectHelpers.GDBSettings();
	}
	#endregion

	public event SettingsChangedHandler SettingsChanged
	{
		add { _changed += value; }
		remove { _changed -= value; }
	}

	void ShareSettingChanged(object sender, EventArgs e)
	{
		// The null check covers having no subscribers; no option flags are reported.
		if(_changed != null)
			_changed(this, ProjectOptionFlags.None);
	}

	void _chbEntryBreakpoint_CheckedChanged(object sender, EventArgs e)
	{
		// Keeps the text box editable only while the checkbox is checked, then notifies like every
		// other control.
		_textEntry.Enabled = _chbEntryBreakpoint.Checked;
		ShareSettingChanged(sender, e);
	}

	#region Dispose
	/// <summary> 
	/// Clean up any resources being used. 
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			if (components != null)
			{
				components.Dispose();
			}
		}
		base.Dispose(disposing);
	}
	#endregion

	#region Component Designer generated code
	/// <summary> 
	/// Required method for Designer support - do not modify 
	/// the contents of this method with the code editor.
	/// </summary>
	void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		this._chbIgnoreSpuriousStops = new System.Windows.Forms.CheckBox();
		this._groupBox1 = new System.Windows.Forms.GroupBox();
		this._cbDisableSignals = new System.Windows.Forms.CheckBox();
		this._chbRawRegisterValues = new System.Windows.Forms.CheckBox();
		this._textEntry = new System.Windows.Forms.TextBox();
		this._chbEntryBreakpoint = new System.Windows.Forms.CheckBox();
		this._chbExamineMemoryWithX = new System.Windows.Forms.CheckBox();
		this._cbDisableDisassembler = new System.Windows.Forms.CheckBox();
		this._comboBoxExitAction = new System.Windows.Forms.ComboBox();
		this.label1 = new System.Windows.Forms.Label();
		this._cbSmartStepping = new System.Windows.Forms.CheckBox();
		this._appleExtensions = new System.Windows.Forms.CheckBox();
		this._chbForceSingleThreaded = new System.Windows.Forms.CheckBox();
		this._chbMakeLogFile = new System.Windows.Forms.CheckBox();
		this._chbBackgroundExecution = new System.Windows.Forms.CheckBox();
		this._chbRelativePaths = new System.Windows.Forms.CheckBox();
		this._tooltip = new System.Windows.Forms.ToolTip(this.components);
		this._groupBox1.SuspendLayout();
		this.SuspendLayout();
		// 
		// chbIgnoreSpuriousStops
		// 
		this._chbIgnoreSpuriousStops.AutoSize = true;
		this._chbIgnoreSpuriousStops.Location = new System.Drawing.Point(6, 65);
		this._chbIgnoreSpuriousStops.Name = "chbIgnoreSpuriousStops";
		this._chbIgnoreSpuriousStops.Size = new System.Drawing.Size(340, 17);
		this._chbIgnoreSpuriousStops.TabIndex = 3;
		this._chbIgnoreSpuriousStops.Text = "Ignore *stopped received after -exec-continue and before ^running";
		this._chbIgnoreSpuriousStops.UseVisualStyleBackColor = true;
		this._chbIgnoreSpuriousStops.CheckedChanged += new System.EventHandler(this.ShareSettingChanged);
		// 
		// groupBox1
		// 
		this._groupBox1.Controls.Add(this._cbDisableSignals);
		this._groupBox1.Controls.Add(this._chbRawRegisterValues);
		this._groupBox1.Controls.Add(this._textEntry);
		this._groupBox1.Controls.Add(this._chbEntryBreakpoint);
		this._groupBox1.Controls.Add(this._chbExamineMemoryWithX);
		this._groupBox1.Controls.Add(this._cbDisableDisassembler);
		this._groupBox1.Controls.Add(this._comboBoxExitAction);
		this._groupBox1.Controls.Add(this.label1);
		this._groupBox1.Controls.Add(this._cbSmartStepping);
		this._groupBox1.Controls.Add(this._appleExtensions);
		this._groupBox1.Controls.Add(this._chbForceSingleThreaded);
		this._groupBox1.Controls.Add(this._chbMakeLogFile);
		this._groupBox1.Controls.Add(this._chbBackgroundExecution);
		this._groupBox1.Controls.Add(this._chbRelativePaths);
		this._groupBox1.Controls.Add(this._chbIgnoreSpuriousStops);
		this._groupBox1.Dock = System.Windows.Forms.DockStyle.Fill;
		this._groupBox1.Location = new System.Drawing.Point(0, 0);
		this._groupBox1.Name = "groupBox1";
		this._groupBox1.Size = new System.Drawing.Size(450, 257);
		this._groupBox1.TabIndex = 1;
		this._groupBox1.TabStop = false;
		this._groupBox1.Text = "Advanced GDB settings";
		// 
		// _cbDisableSignals
		// 
		this._cbDisableSignals.AutoSize = true;
		this._cbDisableSignals.Location = new System.Drawing.Point(6, 180);
		this._cbDisableSignals.Name = "cbDisableSignals";
		this._cbDisableSignals.Size = new System.Drawing.Size(195, 17);
		this._cbDisableSignals.TabIndex = 8;
		this._cbDisableSignals.Text = "Disable editing GDB signal behavior";
		this._cbDisableSignals.UseVisualStyleBackColor = true;
		this._cbDisableSignals.CheckedChanged += new System.EventHandler(this.ShareSettingChanged);
		// 
		// _chbRawRegisterValues
		// 
		this._chbRawRegisterValues.AutoSize = true;
		this._chbRawRegisterValues.Location = new System.Drawing.Point(6, 157);
		this._chbRawRegisterValues.Name = "chbRawRegisterValues";
		this._chbRawRegisterValues.Size = new System.Drawing.Size(206, 17);
		this._chbRawRegisterValues.TabIndex = 7;
		this._chbRawRegisterValues.Text = "Query register values in the raw format";
		this._tooltip.SetToolTip(this._chbRawRegisterValues, "Enables querying register values in the r format, otherwise\r\n register values are" +
				" queried in the x format.\r\nThe x format is known to show wrong register values i" +
				"n some gdb versions.");
		this._chbRawRegisterValues.UseVisualStyleBackColor = true;
		this._chbRawRegisterValues.CheckedChanged += new System.EventHandler(this.ShareSettingChanged);
		// 
		// _textEntry
		// 
		this._textEntry.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
		this._textEntry.Enabled = false;
		this._textEntry.Location = new System.Drawing.Point(294, 201);
		this._textEntry.Name = "txtEntry";
		this._textEntry.Size = new System.Drawing.Size(150, 20);
		this._textEntry.TabIndex = 10;
		this._textEntry.TextChanged += new System.EventHandler(this.ShareSettingChanged);
		// 
		// _chbEntryBreakpoint
		// 
		this._chbEntryBreakpoint.AutoSize = true;
		this._chbEntryBreakpoint.Location = new System.Drawing.Point(6, 203);
		this._chbEntryBreakpoint.Name = "chbEntryBreakpoint";
		this._chbEntryBreakpoint.Size = new System.Drawing.Size(282, 17);
		this._chbEntryBreakpoint.TabIndex = 9;
		this._chbEntryBreakpoint.Text = "Support \'step into new instance\' through breakpoint in:";
		this._chbEntryBreakpoint.UseVisualStyleBackColor = true;
		this._chbEntryBreakpoint.CheckedChanged += new System.EventHandler(this._chbEntryBreakpoint_CheckedChanged);
		// 
		// _chbExamineMemoryWithX
		// 
		this._chbExamineMemoryWithX.AutoSize = true;
		this._chbExamineMemoryWithX.Location = new System.Drawing.Point(6, 134);
		this._chbExamineMemoryWithX.Name = "chbExamineMemoryWithX";
		this._chbExamineMemoryWithX.Size = new System.Drawing.Size(217, 17);
		this._chbExamineMemoryWithX.TabIndex = 6;
		this._chbExamineMemoryWithX.Text = "Use the \'x\' command to examine memory";
		this._chbExamineMemoryWithX.UseVisualStyleBackColor = true;
		this._chbExamineMemoryWithX.CheckedChanged += new System.EventHandler(this.ShareSettingChanged);
		// 
		// _cbDisableDisassembler
		// 
		this._cbDisableDisassembler.AutoSize = true;
		this._cbDisableDisassembler.Location = new System.Drawing.Point(6, 111);
		this._cbDisableDisassembler.Name = "chbDisableDisassembler";
		this._cbDisableDisassembler.Size = new System.Drawing.Size(204, 17);
		this._cbDisableDisassembler.TabIndex = 5;
		this._cbDisableDisassembler.Text = "Disable disassembler (reduces delays)";
		this._cbDisableDisassembler.UseVisualStyleBackColor = true;
		this._cbDisableDisassembler.CheckedChanged += new System.EventHandler(this.ShareSettingChanged);
		// 
		// _comboBoxExitAction
		// 
		this._comboBoxExitAction.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
		this._comboBoxExitAction.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		this._comboBoxExitAction.FormattingEnabled = true;
		this._comboBoxExitAction.Items.AddRange(new object[] {
        "Just exit GDB (-gdb-exit)",
        "Execute \"kill\" command",
        "Execute \"disconnect\" command",
        "Execute \"detach\" command"});
		this._comboBoxExitAction.Location = new System.Drawing.Point(199, 226);
		this._comboBoxExitAction.Name = "cbExitAction";
		this._comboBoxExitAction.Size = new System.Drawing.Size(245, 21);
		this._comboBoxExitAction.TabIndex = 10;
		this._comboBoxExitAction.SelectedIndexChanged += new System.EventHandler(this.ShareSettingChanged);
		// 
		// label1
		// 
		this.label1.AutoSize = true;
		this.label1.Location = new System.Drawing.Point(6, 229);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(188, 13);
		this.label1.TabIndex = 0;
		this.label1.Text = "Action for \'Stop Debugging\' command:";
		// 
		// _cbSmartStepping
		// 
		this._cbSmartStepping.AutoSize = true;
		this._cbSmartStepping.Location = new System.Drawing.Point(235, 157);
		this._cbSmartStepping.Name = "cbSmartStepping";
		this._cbSmartStepping.Size = new System.Drawing.Size(212, 17);
		this._cbSmartStepping.TabIndex = 32;
		this._cbSmartStepping.Text = "Virtualize step over/step out commands";
		this._cbSmartStepping.UseVisualStyleBackColor = true;
		this._cbSmartStepping.CheckedChanged += new System.EventHandler(this.ShareSettingChanged);
		// 
		// _appleExtensions
		// 
		this._appleExtensions.AutoSize = true;
		this._appleExtensions.Location = new System.Drawing.Point(235, 134);
		this._appleExtensions.Name = "chbAppleExtensions";
		this._appleExtensions.Size = new System.Drawing.Size(142, 17);
		this._appleExtensions.TabIndex = 31;
		this._appleExtensions.Text = "Enable Apple extensions";
		this._appleExtensions.UseVisualStyleBackColor = true;
		this._appleExtensions.CheckedChanged += new System.EventHandler(this.ShareSettingChanged);
		// 
		// _chbForceSingleThreaded
		// 
		this._chbForceSingleThreaded.AutoSize = true;
		this._chbForceSingleThreaded.Location = new System.Drawing.Point(235, 111);
		this._chbForceSingleThreaded.Name = "chbForceSingleThreaded";
		this._chbForceSingleThreaded.Size = new System.Drawing.Size(157, 17);
		this._chbForceSingleThreaded.TabIndex = 30;
		this._chbForceSingleThreaded.Text = "Force single-threaded mode";
		this._chbForceSingleThreaded.UseVisualStyleBackColor = true;
		this._chbForceSingleThreaded.CheckedChanged += new System.EventHandler(this.ShareSettingChanged);
		// 
		// _chbMakeLogFile
		// 
		this._chbMakeLogFile.AutoSize = true;
		this._chbMakeLogFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this._chbMakeLogFile.Location = new System.Drawing.Point(6, 19);
		this._chbMakeLogFile.Name = "chbMakeLogFile";
		this._chbMakeLogFile.Size = new System.Drawing.Size(359, 17);
		this._chbMakeLogFile.TabIndex = 1;
		this._chbMakeLogFile.Text = "Write diagnostic GDB logs  (<Project>-<Configuration>.log)";
		this._chbMakeLogFile.UseVisualStyleBackColor = true;
		this._chbMakeLogFile.CheckedChanged += new System.EventHandler(this.ShareSettingChanged);
		// 
		// _chbBackgroundExecution
		// 
		this._chbBackgroundExecution.AutoSize = true;
		this._chbBackgroundExecution.Location = new System.Drawing.Point(6, 42);
		this._chbBackgroundExecution.Name = "chbBackgroundExecution";
		this._chbBackgroundExecution.Size = new System.Drawing.Size(193, 17);
		this._chbBackgroundExecution.TabIndex = 2;
		this._chbBackgroundExecution.Text = "Background execution is supported";
		this._chbBackgroundExecution.UseVisualStyleBackColor = true;
		this._chbBackgroundExecution.CheckedChanged += new System.EventHandler(this.ShareSettingChanged);
		// 
		// _chbRelativePaths
		// 
		this._chbRelativePaths.AutoSize = true;
		this._chbRelativePaths.Location = new System.Drawing.Point(6, 88);
		this._chbRelativePaths.Name = "chbRelativePaths";
		this._chbRelativePaths.Size = new System.Drawing.Size(314, 17);
		this._chbRelativePaths.TabIndex = 4;
		this._chbRelativePaths.Text = "Use relative source file paths instead of querying full path lists";
		this._chbRelativePaths.UseVisualStyleBackColor = true;
		this._chbRelativePaths.CheckedChanged += new System.EventHandler(this.ShareSettingChanged);
		// 
		// GDBSettingsEditor
		// 
		this.Controls.Add(this._groupBox1);
		this.MinimumSize = new System.Drawing.Size(400, 257);
		this.Name = "GDBSettingsEditor";
		this.Size = new System.Drawing.Size(450, 257);
		this._groupBox1.ResumeLayout(false);
		this._groupBox1.PerformLayout();
		this.ResumeLayout(false);

	}
	#endregion
}
