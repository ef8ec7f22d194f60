/*
 * A user control that shows preprocessed source in a read-only, word-wrapped code view, with a
 * toolbar above it. RefreshPreview stores the service, sets the macro-tip combo from the settings,
 * builds the character classifier once, joins the code fragments into one text and applies the
 * theme. Tooltip requests from the view are passed to CodePreviewEditor.TryTokenizeLine with that
 * classifier. The toolbar button switches the service's automatic lens updates on or off, and the
 * combo writes the macro-tip mode back to the settings and saves them.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CppLanguageService;
using GalleRio;
using GalleRio.CppEngine;
using static SyntaxTokenizer;

public class PreprocessorLensControl : UserControl
{
	public static ControlFactory Factory;

	public PreprocessorLensControl() : base() {
		InitializeComponent();
		this.Text = "Preprocessor Lens";
		CompletionFormBase.InitializeToolStrip(this.toolStrip1, true);

		foreach (var fld in typeof(CppLanguageServiceSettings.PreprocessorMacroTipMode).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)) {
			// Each enum field is listed under its PropertyDisplayAttribute name, or under the
			// field name when it has no such attribute.
			string text = (fld.GetCustomAttributes(typeof(PropertyDisplayAttribute), false)?.FirstOrDefault() as PropertyDisplayAttribute)?.Name ?? fld.Name;
			this.tscbMacroMode.Items.Add(text); //Note: those must go in the same order as CppLanguageServiceSettings.PreprocessorMacroTipMode members.
		}
	}

	public delegate PreprocessorLensControl ControlFactory();
	internal void RefreshPreview(CodeModel.CodeNode[] rngs, CodeVisualSettings vs, CppLanguageServiceObject svc)
	{
		this.svc = svc;
		// Setting SelectedIndex raises SelectedIndexChanged. The handler sees an unchanged value,
		// so no save happens here.
		if (svc != null) this.tscbMacroMode.SelectedIndex = (int)svc.Settings.CodeCompletion.PreprocessorMacroTipMode;
		// The classifier is built only on the first call that has a service, and is then reused
		// for every later preview.
		if (null == this.storage && null != svc) this.storage = new CharClassifier(svc.GetAnnotatedKeywords(), false);
		var s = PreprocessedTextWriter.AssembleSourceFragments(rngs, false);

		var csrc = new TextSourceBuffer { Text = s };
		this.codeEditorPP1.Code = csrc;
		CodePreviewEditor.ApplyTheme(this.codeEditorPP1, vs, this.toolStrip1);
	}

	/// <summary>
	/// Picks up the active service and its theme when the handle is created. Any exception is
	/// swallowed, so a failure only leaves the default look and no service.
	/// </summary>
	protected override void OnHandleCreated(EventArgs e) {
		base.OnHandleCreated(e);
		try {
			var s = CppLanguageServiceObject.ActiveService;
			if (s != null) {
				CodePreviewEditor.ApplyTheme(this.codeEditorPP1, s.ServiceWrapper.FontsAndColors.GetCodeVisualSettings(), this.toolStrip1);
				this.svc = s;
			}
		} catch { }
	}

	bool codeEditorPP1_TooltipNeeded(int charPosition, string word, ITokenSink r, out int toolTipStartPosition) {
		return CodePreviewEditor.TryTokenizeLine(storage, charPosition, word, r, out toolTipStartPosition, false);
	}
	CppLanguageServiceObject? svc;
	CharClassifier? storage;
	private void tsbtnSynchronize_CheckedChanged(object sender, EventArgs e)
	{
		if (svc != null)
			svc.AutoUpdatePreprocessorLens = this.tsbtnSynchronize.Checked;
	}
	private void tscbMacroMode_SelectedIndexChanged(object sender, EventArgs e) {
		// Without a service, combo changes are ignored and nothing is saved.
		if (svc == null) return;
		var newV = (CppLanguageServiceSettings.PreprocessorMacroTipMode)this.tscbMacroMode.SelectedIndex;
		// Saving only on a real change prevents the index set in RefreshPreview from causing a
		// write.
		if (newV != svc.Settings.CodeCompletion.PreprocessorMacroTipMode) {
			svc.Settings.CodeCompletion.PreprocessorMacroTipMode = newV;
			svc.Settings.Save();
		}
	}


	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	#region Windows Form Designer generated code

	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		StubLayoutHelper layoutHelper = new StubLayoutHelper();
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PreprocessorLensControl));
		this.codeEditorPP1 = new CodeEditorBase();
		this.toolStrip1 = new System.Windows.Forms.ToolStrip();
		this.tsbtnSynchronize = new System.Windows.Forms.ToolStripButton();
		this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
		this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
		this.tscbMacroMode = new System.Windows.Forms.ToolStripComboBox();
		this.toolStrip1.SuspendLayout();
		this.SuspendLayout();
		// 
		// codeEditorPP1
		// 
		this.codeEditorPP1.AutoScroll = true;
		this.codeEditorPP1.BackColor = System.Drawing.SystemColors.Window;
		this.codeEditorPP1.BottombarVisible = false;
		this.codeEditorPP1.CaretBounds = new System.Drawing.Rectangle(0, 0, 0, 0);
		this.codeEditorPP1.CodeFoldingEnabled = false;
		this.codeEditorPP1.Dock = System.Windows.Forms.DockStyle.Fill;
		this.codeEditorPP1.FileNameVisible = false;
		this.codeEditorPP1.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
		this.codeEditorPP1.HighlightCurrentLine = false;
		this.codeEditorPP1.InfoBarVisible = false;
		this.codeEditorPP1.IsModified = false;
		this.codeEditorPP1.KeyboardScrolling = true;
		this.codeEditorPP1.LayoutCacheEnabled = true;
		this.codeEditorPP1.LazyRendering = true;
		this.codeEditorPP1.LeftMargin = 0;
		this.codeEditorPP1.Location = new System.Drawing.Point(0, 23);
		this.codeEditorPP1.LayoutHelper = layoutHelper;
		this.codeEditorPP1.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
		this.codeEditorPP1.Name = "codeEditorPP1";
		this.codeEditorPP1.OverwriteMode = false;
		this.codeEditorPP1.ReadOnly = true;
		this.codeEditorPP1.ScrollBarsEnabled = false;
		this.codeEditorPP1.Size = new System.Drawing.Size(649, 247);
		this.codeEditorPP1.SmoothScrolling = false;
		this.codeEditorPP1.SpaceBackColor = System.Drawing.SystemColors.Window;
		this.codeEditorPP1.TabIndex = 0;
		this.codeEditorPP1.TabSize = 4;
		this.codeEditorPP1.TokenColoringEnabled = false;
		this.codeEditorPP1.UseTabs = false;
		this.codeEditorPP1.WordWrap = true;
		this.codeEditorPP1.TooltipNeeded += new TokenizeHandler(this.codeEditorPP1_TooltipNeeded);
		// 
		// toolStrip1
		// 
		this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.tsbtnSynchronize, this.toolStripSeparator1, this.toolStripLabel1, this.tscbMacroMode });
		this.toolStrip1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
		this.toolStrip1.Location = new System.Drawing.Point(0, 0);
		this.toolStrip1.Name = "toolStrip1";
		this.toolStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
		this.toolStrip1.Size = new System.Drawing.Size(649, 23);
		this.toolStrip1.TabIndex = 1;
		this.toolStrip1.Text = "toolStrip1";
		// 
		// tsbtnSynchronize
		// 
		this.tsbtnSynchronize.CheckOnClick = true;
		this.tsbtnSynchronize.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		this.tsbtnSynchronize.Image = (System.Drawing.Image)(resources.GetObject("tsbtnSynchronize.Image"));
		this.tsbtnSynchronize.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.tsbtnSynchronize.Name = "tsbtnSynchronize";
		this.tsbtnSynchronize.Size = new System.Drawing.Size(23, 20);
		this.tsbtnSynchronize.Text = "Synchronize with code window";
		this.tsbtnSynchronize.CheckedChanged += new System.EventHandler(this.tsbtnSynchronize_CheckedChanged);
		// 
		// toolStripSeparator1
		// 
		this.toolStripSeparator1.Name = "toolStripSeparator1";
		this.toolStripSeparator1.Size = new System.Drawing.Size(6, 23);
		// 
		// toolStripLabel1
		// 
		this.toolStripLabel1.Name = "toolStripLabel1";
		this.toolStripLabel1.Size = new System.Drawing.Size(183, 15);
		this.toolStripLabel1.Text = "Tooltips for preprocessor macros:";
		// 
		// tscbMacroMode
		// 
		this.tscbMacroMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		this.tscbMacroMode.Name = "tscbMacroMode";
		this.tscbMacroMode.Size = new System.Drawing.Size(200, 23);
		this.tscbMacroMode.SelectedIndexChanged += new System.EventHandler(this.tscbMacroMode_SelectedIndexChanged);
		// 
		// PreprocessorLensControl
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.Controls.Add(this.codeEditorPP1);
		this.Controls.Add(this.toolStrip1);
		this.Name = "PreprocessorLensControl";
		this.Size = new System.Drawing.Size(649, 270);
		this.toolStrip1.ResumeLayout(false);
		this.toolStrip1.PerformLayout();
		this.ResumeLayout(false);
		this.PerformLayout();

	}

	private CodeEditorBase codeEditorPP1;
	private IContainer components;
	private ToolStrip toolStrip1;
	private ToolStripButton tsbtnSynchronize;
	private ToolStripSeparator toolStripSeparator1;
	private ToolStripLabel toolStripLabel1;
	private ToolStripComboBox tscbMacroMode;
	#endregion
}
