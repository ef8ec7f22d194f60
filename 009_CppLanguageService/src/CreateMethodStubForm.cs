/*
 * Previews a generated code stub inside an editable copy of the target file and, on confirm,
 * inserts it into open text views. The constructor builds a chain of scope nodes. Setting
 * SymbolEntry computes insertion stops for that scope and selects the last one through
 * CurrentAltIndex, whose setter loads the file text, finds the indentation, fills the
 * implementation-location choices, and then calls UpdatePreview and UpdateCheckBoxes. Radio panels
 * and check boxes write their choices into the refactoring settings or the modifier flags, and
 * each change rebuilds the preview through genctx.Build. OnConfirm inserts the previewed lines,
 * first splitting them with genctx.Split unless the inline option is chosen.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System;
using System.Linq;
using CppLanguageService;
using System.IO;
using System.Drawing;

internal class CreateMethodStubForm : DialogBase
{
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.PictureBox pictureBox1;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.Button btnUp;
    private System.Windows.Forms.Button btnDown;
    private System.Windows.Forms.Button btnLeft;
    private System.Windows.Forms.Button btnRight;
    private Panel panel2;
    private Panel panel3;
    private Label label8;
    private Panel pnlModifiers;
    private Label label7;
    private PictureBox picModifiers;
    private Panel pnlArgMode;
    private Label label6;
    private PictureBox picArgMode;
    private RadioButton radioButton5;
    private RadioButton radioButton7;
    private RadioButton radioButton6;
    private Panel pnlTypes;
    private Label label5;
    private PictureBox picType;
    private RadioButton radioButton4;
    private RadioButton radioButton3;
    private RadioButton radioButton11;
    private Panel pnlMultiline;
    private RadioButton radioButton1;
    private RadioButton radioButton2;
    private Label label2;
    private PictureBox pbLineMode;
	private CodePreviewEditor codeEditor;
	private ImageList imageList;
	/// <summary>
	/// First node of the chain as built in the constructor; UpdateCheckBoxes compares SymbolEntry
	/// against it to tell whether the user has moved to another scope.
	/// </summary>
	private ScopeNode declPoint;
	/// <summary>
	/// Value passed to the constructor and forwarded unchanged to every ComputeStops call.
	/// </summary>
	private int scope;
    /// <summary>
    /// Index into the stop list of the current SymbolEntry, kept within range by the
    /// CurrentAltIndex setter.
    /// </summary>
    private int currentAlt;
    private SourceFileSession currentPoint;
    /// <summary>
    /// Result of FindIndent for the current stop: Line is where the previewed text is placed and
    /// inserted, and Prefix is passed to both Build and Split.
    /// </summary>
    private CodePreviewEditor.IndentInfo impl;
    /// <summary>
    /// File of the current scope's source; it stays null until the CurrentAltIndex setter gets that
    /// far once, and OnConfirm inserts nothing while it is null.
    /// </summary>
    private string implFileName;
    /// <summary>
    /// Maps function keys to a check box, which ProcessDialogKey toggles, or to a panel, whose
    /// radio buttons it cycles.
    /// </summary>
    private Dictionary<Keys, Control> hotKeys = new Dictionary<Keys, Control>();
    private ICodeExplorerData genctx;
    ScopeNode symbol;
    private System.ComponentModel.IContainer components;
    private GroupBox groupBox1;
    private Panel panelImplementation;
    private RadioButton rbInline;
    private RadioButton rbHeaderFile;
    private RadioButton rbSourceFile;
    private Label label10;
    private PictureBox picImpl;
    private ComboBox cbFileName;
    private Panel panel4;
    private Label label3;
    private ComboBox cbCommitMode;
    private CheckBox cbVirtual;
    private CheckBox cbConst;
    private CheckBox cbStatic;
    private Label lblBottomHint;

    /// <summary>
    /// Combo-box entry for an open source file; KeyName is the lower-case base name, so
    /// "Widget.cpp" gets "widget" and can match a header named "Widget.h".
    /// </summary>
    private class SourceFileItem
    {
        public readonly string FullPath;
        public readonly string KeyName;
        public SourceFileItem(string f)
        {
            FullPath = f;
            KeyName = Path.GetFileNameWithoutExtension(f).ToLower();
        }
        public override string ToString ()
        {
            return Path.GetFileName(FullPath);
        }
    }

	public CreateMethodStubForm (ICodeExplorerData a, SourceFileSession p, int b)
    {
		hotKeys = new Dictionary<Keys,Control>();
        InitializeComponent();
        p.ServiceObject.Settings.SynchronizeWithVsSettings();
        currentPoint = p;
        this.genctx = a;
        
        imageList = p.CodeEngine.ImageList;
        // Index 0 is "Enter" and 1 is "Ctrl-Enter", in the order the items are added in
        // InitializeComponent.
        cbCommitMode.SelectedIndex = p.ServiceObject.Settings.Refactoring.CommitWithEnter ? 0 : 1;
        this.scope = b;
        codeEditor.SetHighlighter(new CharClassifier(p.ServiceObject.GetAnnotatedKeywords(), false));
        CodePreviewEditor.ApplyTheme(codeEditor, p.ServiceObject.ServiceWrapper.FontsAndColors.GetCodeVisualSettings(), Array.Empty<Control>());
        // The setter runs the whole scope setup, including the first preview, so codeEditor, the
        // image list and scope must already be set when this line runs.
        this.SymbolEntry = declPoint = ScopeNode.BuildChain(a.Nodes, a.IsLoaded, p.FilePath);
        if (this.SymbolEntry == null)
            throw new Exception("Cannot build a list of insertion points for the stub.");

        // A null argument list counts as empty: the multi-line choice needs two or more arguments,
        // and the type and passing choices need at least one.
        var enabled = a.Entries ?? new CodeModel2.FunctionArgument[0];
        // The stored setting maps to a radio index, e.g. OneLinePerArgument true gives 1, which
        // checks the second button, "One argument per line".
        if (enabled.Length > 1)
            InitSwitcher(pnlMultiline, p.ServiceObject.Settings.Refactoring.OneLinePerArgument? 1: 0, v => p.ServiceObject.Settings.Refactoring.OneLinePerArgument = v != 0, Keys.F2);
        else
            pnlMultiline.Visible = false;
        if (enabled.Length > 0)
        {
            InitSwitcher(pnlTypes, (int)p.ServiceObject.Settings.Refactoring.TypePolicy, v => p.ServiceObject.Settings.Refactoring.TypePolicy = (CppLanguageServiceSettings.TypeSelectionPolicy)v, Keys.F3);
            InitSwitcher(pnlArgMode, (int)p.ServiceObject.Settings.Refactoring.ArgMode, v => p.ServiceObject.Settings.Refactoring.ArgMode = (CppLanguageServiceSettings.ArgumentMode)v, Keys.F4);
        }
        else
            pnlTypes.Visible = pnlArgMode.Visible = false;
        hotKeys[Keys.F5] = cbStatic;
        hotKeys[Keys.F6] = cbConst;
        hotKeys[Keys.F7] = cbVirtual;
        hotKeys[Keys.F8] = panelImplementation;
        // When the context allows no modifier flags, the modifiers panel is hidden and all three
        // boxes are cleared.
        if (a.Options == ReloadOptions.None)
        {
            pnlModifiers.Visible = false;
            cbStatic.Checked = cbVirtual.Checked = cbConst.Checked = false;
        }
        // An index outside the image list makes the indexer throw; the empty catch then leaves the
        // remaining picture boxes without images.
        try
        {
            picType.Image = imageList.Images[120];
            picArgMode.Image = imageList.Images[42];
            picImpl.Image = imageList.Images[90];
            picModifiers.Image = imageList.Images[72];
        }
        catch
        {
        }
    }

	protected override void OnShown(EventArgs a)
	{
		base.OnShown(a);
		codeEditor.Focus();
	}

	/// <summary>
	/// Numbers the panel's radio buttons 0, 1, 2… in Controls order and stores each number in Tag;
	/// e.g. pnlTypes gives 0 "Shortest alias", 1 "Prefer typedefs", 2 "Resolve typedefs". The
	/// button matching index is checked before the handler is attached, so the initial selection
	/// neither writes the setting nor rebuilds the preview. The handler acts only for the button
	/// becoming checked, so one switch runs it once rather than again for the button losing its
	/// check.
	/// </summary>
	private void InitSwitcher(Panel ctrl, int index, Action<int> idxchanged, Keys hotkey)
    {
		int idx = 0; 
		EventHandler act = (b, a)=> {
			var rbs = b as RadioButton;
			if (rbs.Checked)
			{
				idxchanged((int)rbs.Tag);
				UpdatePreview();
			}
		};
		foreach (Control ch in ctrl.Controls)
        {
			if (ch is RadioButton)
			{
				if (idx == index)
				    (ch as RadioButton).Checked = true;
				(ch as RadioButton).Tag = idx++;
				(ch as RadioButton).CheckedChanged += act;
			}
		}
		hotKeys[hotkey] = ctrl;
	}

	/// <summary>
	/// Stored only in the combo box: index 0 means Enter commits, index 1 means Ctrl+Enter commits.
	/// </summary>
	bool commitWithEnter 
	{
		get 
		{
			return cbCommitMode.SelectedIndex == 0;
		}
		set
		{
			cbCommitMode.SelectedIndex = value? 0: 1;
		}
	}

	protected override bool ProcessDialogKey (Keys keyData)
    {
        var temp = keyData;
        // In Ctrl-Enter mode, plain Enter in the editor returns false so the editor receives it as
        // input, and Ctrl+Enter is passed on to the base as plain Enter.
        if (!commitWithEnter)
        {
            if (temp == Keys.Return && ActiveControl == codeEditor)
                return false;
            if (temp == (Keys.Return | Keys.Control))
                temp = Keys.Return;
        }
		Control ctrl;
		// Hot keys act only on enabled, visible controls, so F2 does nothing while pnlMultiline is
		// hidden; the key still reaches the base afterwards.
		if (hotKeys.TryGetValue(temp, out ctrl) && ctrl.Enabled && ctrl.Visible)
		{
			if (ctrl is CheckBox)
			{
				var t = ctrl as CheckBox;
				t.Checked = !t.Checked;
			}
			else if (ctrl is Panel)
			{
				// Moves to the next button and wraps: with three buttons and the last one checked,
				// (2 + 1) % 3 = 0 selects the first. If no button is checked, nothing changes.
				var rbs = (ctrl as Panel).Controls.OfType<RadioButton>().ToArray();
				for (var i = 0; i < rbs.Length; ++i)
					if (rbs[i].Checked) 
					{
						rbs[(i + 1) % rbs.Length].Checked = true;
						break;
					}
			}
        }
		return base.ProcessDialogKey(temp);
	}

	protected override void OnConfirm(object sender, EventArgs a)
    {
        // The commit mode is saved before insertion, so it persists even when insertion fails.
        currentPoint.ServiceObject.Settings.Refactoring.CommitWithEnter = commitWithEnter;
        currentPoint.ServiceObject.Settings.Save();
        try
        {
            if (rbSourceFile.Checked && this.cbFileName.SelectedItem == null)
                throw new Exception("Source file not selected");
            if (implFileName != null)
            {
                var lines = codeEditor.GetPreviewLines();
                if (rbInline.Checked)   // => put impl into declaration file
                    TextBufferUtilities.InsertLinesIntoView(currentPoint.ServiceObject, implFileName, impl.Line, lines, 0);
                else
                {
                    // The scope name is cut at its first '=', e.g. "A::B=x" becomes "A::B", before
                    // it is passed to Split.
                    var decl = SymbolEntry.Source.FullName;
                    if (!string.IsNullOrEmpty(decl))
                    {
                        var idx = decl.IndexOf('=');
                        if (idx != -1)
                            decl = decl.Substring(0, idx);
                    }
                    // Split returns a pair: Key goes into the declaring file at impl.Line, and
                    // Value goes with line -1 into the selected source file or into the same
                    // header.
                    var d = this.genctx.Split(lines, decl, impl.Prefix);
                    TextBufferUtilities.InsertLinesIntoView(currentPoint.ServiceObject, implFileName, impl.Line, d.Key, 0);
                    if (rbSourceFile.Checked)
                        TextBufferUtilities.InsertLinesIntoView(currentPoint.ServiceObject, ((SourceFileItem)cbFileName.SelectedItem).FullPath, -1, d.Value, 0);
                    else if (rbHeaderFile.Checked)
                        TextBufferUtilities.InsertLinesIntoView(currentPoint.ServiceObject, implFileName, -1, d.Value, 0);

                }
            }
        }
        catch (Exception e)
        {
            currentPoint.CodeEngine.CodeGenerationLog.LogException(e, "while trying to generate declaration/definition");
            CppLanguageServiceObject.ReportException(e, false);
            // Resetting DialogResult and skipping base.OnConfirm keeps the dialog open after an
            // error.
            DialogResult = DialogResult.None;
            return;
        }
        base.OnConfirm (sender, a);
    }

    /// <summary>
    /// Assigning null only stores the value. Any other node refreshes the scope buttons (left
    /// follows Next, right follows Previous), recomputes the stops and selects the last one, which
    /// reloads the text and the preview.
    /// </summary>
    ScopeNode SymbolEntry
    {
        get
        {
            return symbol;
        }
        set
        {
            symbol = value;
            if (value == null)
                return;
            btnLeft.Enabled = symbol.Next != null;
            btnRight.Enabled = symbol.Previous != null;
            var scp = value.ComputeStops(currentPoint, scope);
            CurrentAltIndex = scp.Key.Count - 1;
            label4.Text = NameFormatter.FormatScopeName(value.Source.FullName, MemberFlags.None) ?? "(global scope)";
            // The icon index is the token category times 6, e.g. category 3 gives 18. An index
            // outside the image list clears the picture.
            var icn = (int)CppCompletionSet.MapTokenCategory(value.Source.Kind) * 6;
            if (icn >= 0 && icn < imageList.Images.Count)
                pictureBox1.Image = imageList.Images[icn];
            else
                pictureBox1.Image = null;
        }
    }

	int CurrentAltIndex
	{
		get 
		{
			return currentAlt;
		}
		set
		{
			// The value is clamped to the stop list, e.g. with 4 stops, 5 becomes 3 and -1 becomes
			// 0. With no stops it ends at 0, and points[0] throws into the catch below.
			var scp = SymbolEntry.ComputeStops(currentPoint, scope);
            var points = scp.Key;
            if (SymbolEntry != null && value >= points.Count)
				value = points.Count - 1;
			if (value < 0)
				value = 0;
			this.btnUp.Enabled = value > 0;
			this.btnDown.Enabled = SymbolEntry != null && value < points.Count - 1;
			currentAlt = value;
			try
			{
				var doc = currentPoint.CodeEngine.GetSourceText(SymbolEntry.Source.FileName);
                // The range runs from the chosen stop to the scope's start point; if the start
                // lies before the stop, the end is opened to int.MaxValue before the offsets are
                // adjusted against the document bytes.
                var textRange = new [] { points[currentAlt].Position, scp.Value.StartPoint};
                if (textRange[1] < textRange[0])
                    textRange[1] = int.MaxValue;
                LineMarker.AdjustOffsets(doc.Bytes, textRange);
                // Indentation is applied only to a named scope when block contents are indented
                // but braces are not.
                var applyIndentation = SymbolEntry.Source.FullName != null && currentPoint.ServiceObject.Settings.Formatting.Indentation.IndentBlockContents && !currentPoint.ServiceObject.Settings.Formatting.Indentation.IndentBraces;
                codeEditor.SetText(doc.Text);
                impl = codeEditor.FindIndent(textRange[0], !points[currentAlt].IsStart, textRange[1], applyIndentation, currentPoint.IndentSize, currentPoint.UseTabs);
                implFileName = SymbolEntry.Source.FileName;
				// Any extension starting with ".c", such as .c or .cpp, forces inline placement
				// and hides the location panel.
				if (Path.GetExtension(SymbolEntry.Source.FileName).ToLower().StartsWith(".c"))
				{
					rbInline.Checked = true;
					panelImplementation.Visible = false;
				}
				else
				{
					rbHeaderFile.Text = "In " + Path.GetFileName(SymbolEntry.Source.FileName);
					panelImplementation.Visible = true;
                    // The list is filled only once, from open files with source extensions, and is
                    // kept across scope changes.
                    if (cbFileName.Items.Count == 0)
                    {
                        var doc1 = currentPoint.ServiceObject;
                        foreach (var f in currentPoint.CodeEngine.GetOpenFilePaths())
                        {
                            if (doc1.IsSourceFileExtension(Path.GetExtension(f)))
                                cbFileName.Items.Add(new SourceFileItem(f));
                        }
                    }
                    // The first file is preselected, then replaced by the one whose base name
                    // equals the header's, e.g. "Widget.h" picks "widget.cpp" if it is open.
                    var fileName = Path.GetFileNameWithoutExtension(SymbolEntry.Source.FileName).ToLower();
                    if (cbFileName.Items.Count > 0)
                        cbFileName.SelectedIndex = 0;
                    for (var i = 0; i < cbFileName.Items.Count; ++i)
                    {
                        if ((cbFileName.Items[i] as SourceFileItem).KeyName == fileName)
                        {
                            cbFileName.SelectedIndex = i;
                            break;
                        }
                    }
                }
                // The preview is rebuilt only after impl and rbInline are settled, because Build
                // reads both.
                UpdatePreview();
				UpdateCheckBoxes();
			}
			catch (Exception e)
			{
				currentPoint.CodeEngine.CodeGenerationLog.LogException(e, null);
                CppLanguageServiceObject.ReportException(e, false);
			}
		}
	}

    void UpdatePreview()
    {
        // One tab, or IndentSize spaces, e.g. 4 gives four spaces.
        string indent;
        if (currentPoint.UseTabs)
            indent = "\t";
        else
            indent = new string(' ', currentPoint.IndentSize);
        // The check boxes map to flags: Static to Refresh, Const to Force and Virtual to Reparse.
        var modifiers = ReloadOptions.None;
        if (cbStatic.Checked)
            modifiers |= ReloadOptions.Refresh;
        if (cbConst.Checked)
            modifiers |= ReloadOptions.Force;
        if (cbVirtual.Checked)
            modifiers |= ReloadOptions.Reparse;
        var inline = rbInline.Checked;
        codeEditor.ShowPreview(genctx.Build(modifiers, inline, indent, impl.Prefix), impl.Line);
        codeEditor.Focus();
    }

	/// <summary>
	/// Right moves to Previous and left moves to Next, matching the enabled states set by
	/// SymbolEntry.
	/// </summary>
	void btnRight_Click(object sender, EventArgs e)
	{
        if (SymbolEntry.Previous != null)
            SymbolEntry = SymbolEntry.Previous;
	}
	void btnLeft_Click(object sender, EventArgs e)
	{
        if (SymbolEntry.Next != null)
            SymbolEntry = SymbolEntry.Next;
	}

	/// <summary>
	/// The change goes through the clamping setter, so pressing past the last stop reloads the same
	/// stop.
	/// </summary>
	void BtnDownClick(object sender, EventArgs e)
	{
        CurrentAltIndex++;
	}

	void BtnUpClick(object sender, EventArgs e)
	{
        CurrentAltIndex--;
	}

	/// <summary>
	/// Shared handler for the modifier boxes and the inline and header radios.
	/// </summary>
	void OnParameterChanged(object sender, EventArgs e)
	{
        UpdatePreview();
        UpdateCheckBoxes();
	}

	/// <summary>
	/// Static is offered only when the Refresh flag is allowed. It is forced on and locked for a
	/// type or class when the scope differs from declPoint or the Deferred flag is set. Const and
	/// Virtual are cleared and disabled when Static is checked, when the symbol is not a type or
	/// class, or when their flag is not allowed. A change to Checked re-enters this method through
	/// OnParameterChanged; the nested pass assigns the same values, so no further events fire.
	/// </summary>
	void UpdateCheckBoxes()
	{
		var afs = genctx.Options;
		var candConst = CodeQueries.IsType(SymbolEntry.Source.Kind) || SymbolEntry.Source.Kind == SymbolKind.Class;
        if ((afs & ReloadOptions.Refresh) != 0)
        {
            if (candConst && (SymbolEntry != declPoint || (afs & ReloadOptions.Deferred) != 0))
            {
                cbStatic.Checked = true;
                cbStatic.Enabled = false;
            }
            else
                cbStatic.Enabled = true;
        }
        else
            cbStatic.Checked = cbStatic.Enabled = false;
		if (cbStatic.Checked || !candConst || (afs & ReloadOptions.Force) != ReloadOptions.Force)
            cbConst.Enabled = cbConst.Checked = false;
        else
            cbConst.Enabled = true;
        if (cbStatic.Checked || !candConst || (afs & ReloadOptions.Reparse) != ReloadOptions.Reparse)
            cbVirtual.Enabled = cbVirtual.Checked = false;
        else
            cbVirtual.Enabled = true;
	}

	/// <summary>
	/// The file combo is usable only while "In source file" is checked.
	/// </summary>
	void OnImplLocationChanged(object sender, EventArgs e)
	{
		OnParameterChanged(sender, e);
        this.cbFileName.Enabled = rbSourceFile.Checked;
	}

	protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
	{
        base.OnPreviewKeyDown(e);
	}

	protected override bool IsInputChar(char charCode)
	{
        return base.IsInputChar(charCode);
    }

	protected override bool IsInputKey(Keys keyData)
	{
        return base.IsInputKey(keyData);
    }

	/// <summary>
	/// Alt+Up and Alt+Down move between stops, and Alt+Left and Alt+Right move along the scope
	/// chain. Marking these handled keeps the editor from also processing them; any other key is
	/// left alone.
	/// </summary>
	private void OnKeyDown(KeyEventArgs e, ref bool handled)
	{
        if (!e.Alt)
            return;
        switch (e.KeyCode)
        {
            case Keys.Up:
                BtnUpClick(null, null);
                handled = true;
                break;
            case Keys.Down:
                BtnDownClick(null, null);
                handled = true;
                break;
            case Keys.Left:
                btnLeft_Click(null, null);
                handled = true;
                break;
            case Keys.Right:
                btnRight_Click(null, null);
                handled = true;
                break;
        }

        return;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// The order of the Controls.Add calls in each radio panel fixes the Tag numbers InitSwitcher
	/// assigns, and those numbers are written to the settings, so reordering the calls changes the
	/// saved values.
	/// </summary>
	void InitializeComponent()
	{
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CreateMethodStubForm));
        StubLayoutHelper layoutHelper = new StubLayoutHelper();
        this.codeEditor = new CodePreviewEditor();
        this.label1 = new System.Windows.Forms.Label();
        this.pictureBox1 = new System.Windows.Forms.PictureBox();
        this.label4 = new System.Windows.Forms.Label();
        this.btnUp = new System.Windows.Forms.Button();
        this.btnDown = new System.Windows.Forms.Button();
        this.btnLeft = new System.Windows.Forms.Button();
        this.btnRight = new System.Windows.Forms.Button();
        this.panel2 = new System.Windows.Forms.Panel();
        this.label8 = new System.Windows.Forms.Label();
        this.panelImplementation = new System.Windows.Forms.Panel();
        this.cbFileName = new System.Windows.Forms.ComboBox();
        this.label10 = new System.Windows.Forms.Label();
        this.picImpl = new System.Windows.Forms.PictureBox();
        this.rbInline = new System.Windows.Forms.RadioButton();
        this.rbHeaderFile = new System.Windows.Forms.RadioButton();
        this.rbSourceFile = new System.Windows.Forms.RadioButton();
        this.lblBottomHint = new System.Windows.Forms.Label();
        this.pnlModifiers = new System.Windows.Forms.Panel();
        this.cbVirtual = new System.Windows.Forms.CheckBox();
        this.cbConst = new System.Windows.Forms.CheckBox();
        this.cbStatic = new System.Windows.Forms.CheckBox();
        this.label7 = new System.Windows.Forms.Label();
        this.picModifiers = new System.Windows.Forms.PictureBox();
        this.pnlArgMode = new System.Windows.Forms.Panel();
        this.label6 = new System.Windows.Forms.Label();
        this.picArgMode = new System.Windows.Forms.PictureBox();
        this.radioButton5 = new System.Windows.Forms.RadioButton();
        this.radioButton7 = new System.Windows.Forms.RadioButton();
        this.radioButton6 = new System.Windows.Forms.RadioButton();
        this.pnlTypes = new System.Windows.Forms.Panel();
        this.label5 = new System.Windows.Forms.Label();
        this.picType = new System.Windows.Forms.PictureBox();
        this.radioButton4 = new System.Windows.Forms.RadioButton();
        this.radioButton3 = new System.Windows.Forms.RadioButton();
        this.radioButton11 = new System.Windows.Forms.RadioButton();
        this.pnlMultiline = new System.Windows.Forms.Panel();
        this.radioButton1 = new System.Windows.Forms.RadioButton();
        this.radioButton2 = new System.Windows.Forms.RadioButton();
        this.label2 = new System.Windows.Forms.Label();
        this.pbLineMode = new System.Windows.Forms.PictureBox();
        this.groupBox1 = new System.Windows.Forms.GroupBox();
        this.panel3 = new System.Windows.Forms.Panel();
        this.panel4 = new System.Windows.Forms.Panel();
        this.label3 = new System.Windows.Forms.Label();
        this.cbCommitMode = new System.Windows.Forms.ComboBox();
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
        this.panel2.SuspendLayout();
        this.panelImplementation.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.picImpl)).BeginInit();
        this.pnlModifiers.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.picModifiers)).BeginInit();
        this.pnlArgMode.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.picArgMode)).BeginInit();
        this.pnlTypes.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.picType)).BeginInit();
        this.pnlMultiline.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.pbLineMode)).BeginInit();
        this.groupBox1.SuspendLayout();
        this.panel3.SuspendLayout();
        this.panel4.SuspendLayout();
        this.SuspendLayout();
        // 
        // codeEditor
        // 
        this.codeEditor.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.codeEditor.AutoScroll = true;
        this.codeEditor.BackColor = System.Drawing.SystemColors.Window;
        this.codeEditor.BorderPadding = new System.Drawing.Rectangle(0, 0, 0, 0);
        this.codeEditor.ChangedLineMarkers = false;
        this.codeEditor.DisableMouseWheel = false;
        this.codeEditor.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.codeEditor.Highlight = false;
        this.codeEditor.HighlightCurrentLine = false;
        this.codeEditor.HighlightBraces = true;
        this.codeEditor.HighlightSymbols = true;
        this.codeEditor.IsPreview = true;
        this.codeEditor.LineNumberMargin = 0;
        this.codeEditor.Location = new System.Drawing.Point(2, 0);
        this.codeEditor.LayoutHelper = layoutHelper;
        this.codeEditor.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
        this.codeEditor.Name = "codePreviewEditor1";
        this.codeEditor.NoMarkerMode = false;
        this.codeEditor.ReadOnly = false;
        this.codeEditor.ShowLineNumbers = false;
        this.codeEditor.Size = new System.Drawing.Size(594, 499);
        this.codeEditor.SmoothScrolling = false;
        this.codeEditor.TabIndex = 104;
        this.codeEditor.Transparent = false;
        this.codeEditor.Tabs = true;
        this.codeEditor.EditorKeyDown += new CodePreviewEditor.KeyDownHandler(this.OnKeyDown);
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(12, 12);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(41, 13);
        this.label1.TabIndex = 101;
        this.label1.Text = "Scope:";
        // 
        // pictureBox1
        // 
        this.pictureBox1.Location = new System.Drawing.Point(59, 11);
        this.pictureBox1.Name = "pictureBox1";
        this.pictureBox1.Size = new System.Drawing.Size(16, 16);
        this.pictureBox1.TabIndex = 105;
        this.pictureBox1.TabStop = false;
        // 
        // label4
        // 
        this.label4.AutoSize = true;
        this.label4.Location = new System.Drawing.Point(81, 12);
        this.label4.Name = "label4";
        this.label4.Size = new System.Drawing.Size(73, 13);
        this.label4.TabIndex = 101;
        this.label4.Text = "(global scope)";
        // 
        // btnUp
        // 
        this.btnUp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btnUp.Image = ((System.Drawing.Image)(resources.GetObject("btnUp.Image")));
        this.btnUp.Location = new System.Drawing.Point(756, 8);
        this.btnUp.Name = "btnUp";
        this.btnUp.Size = new System.Drawing.Size(24, 24);
        this.btnUp.TabIndex = 106;
        this.btnUp.UseVisualStyleBackColor = true;
        this.btnUp.Click += new System.EventHandler(this.BtnUpClick);
        // 
        // btnDown
        // 
        this.btnDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btnDown.Image = ((System.Drawing.Image)(resources.GetObject("btnDown.Image")));
        this.btnDown.Location = new System.Drawing.Point(786, 8);
        this.btnDown.Name = "btnDown";
        this.btnDown.Size = new System.Drawing.Size(24, 24);
        this.btnDown.TabIndex = 106;
        this.btnDown.UseVisualStyleBackColor = true;
        this.btnDown.Click += new System.EventHandler(this.BtnDownClick);
        // 
        // btnLeft
        // 
        this.btnLeft.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btnLeft.Image = ((System.Drawing.Image)(resources.GetObject("btnLeft.Image")));
        this.btnLeft.Location = new System.Drawing.Point(696, 8);
        this.btnLeft.Name = "btnLeft";
        this.btnLeft.Size = new System.Drawing.Size(24, 24);
        this.btnLeft.TabIndex = 106;
        this.btnLeft.UseVisualStyleBackColor = true;
        this.btnLeft.Click += new System.EventHandler(this.btnLeft_Click);
        // 
        // btnRight
        // 
        this.btnRight.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btnRight.Image = ((System.Drawing.Image)(resources.GetObject("btnRight.Image")));
        this.btnRight.Location = new System.Drawing.Point(726, 8);
        this.btnRight.Name = "btnRight";
        this.btnRight.Size = new System.Drawing.Size(24, 24);
        this.btnRight.TabIndex = 106;
        this.btnRight.UseVisualStyleBackColor = true;
        this.btnRight.Click += new System.EventHandler(this.btnRight_Click);
        // 
        // panel2
        // 
        this.panel2.Controls.Add(this.label8);
        this.panel2.Controls.Add(this.panelImplementation);
        this.panel2.Controls.Add(this.lblBottomHint);
        this.panel2.Controls.Add(this.pnlModifiers);
        this.panel2.Controls.Add(this.pnlArgMode);
        this.panel2.Controls.Add(this.pnlTypes);
        this.panel2.Controls.Add(this.pnlMultiline);
        this.panel2.Controls.Add(this.panel4);
        this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
        this.panel2.Location = new System.Drawing.Point(3, 16);
        this.panel2.Margin = new System.Windows.Forms.Padding(0);
        this.panel2.Name = "panel2";
        this.panel2.Size = new System.Drawing.Size(194, 478);
        this.panel2.TabIndex = 107;
        // 
        // label8
        // 
        this.label8.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.label8.Location = new System.Drawing.Point(0, 423);
        this.label8.Name = "label8";
        this.label8.Size = new System.Drawing.Size(194, 17);
        this.label8.TabIndex = 4;
        this.label8.Text = "TAB - jump between arguments";
        // 
        // panelImplementation
        // 
        this.panelImplementation.Controls.Add(this.cbFileName);
        this.panelImplementation.Controls.Add(this.label10);
        this.panelImplementation.Controls.Add(this.picImpl);
        this.panelImplementation.Controls.Add(this.rbInline);
        this.panelImplementation.Controls.Add(this.rbHeaderFile);
        this.panelImplementation.Controls.Add(this.rbSourceFile);
        this.panelImplementation.Dock = System.Windows.Forms.DockStyle.Top;
        this.panelImplementation.Location = new System.Drawing.Point(0, 312);
        this.panelImplementation.Name = "pnlImplementation";
        this.panelImplementation.Size = new System.Drawing.Size(194, 106);
        this.panelImplementation.TabIndex = 5;
        // 
        // cbFileName
        // 
        this.cbFileName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbFileName.Enabled = false;
        this.cbFileName.FormattingEnabled = true;
        this.cbFileName.Location = new System.Drawing.Point(55, 82);
        this.cbFileName.Name = "cbFileName";
        this.cbFileName.Size = new System.Drawing.Size(136, 21);
        this.cbFileName.TabIndex = 112;
        // 
        // label10
        // 
        this.label10.AutoSize = true;
        this.label10.Location = new System.Drawing.Point(22, 3);
        this.label10.Name = "label10";
        this.label10.Size = new System.Drawing.Size(102, 13);
        this.label10.TabIndex = 107;
        this.label10.Text = "Implementation (F8):";
        // 
        // picImpl
        // 
        this.picImpl.Location = new System.Drawing.Point(0, 2);
        this.picImpl.Name = "picImpl";
        this.picImpl.Size = new System.Drawing.Size(16, 16);
        this.picImpl.TabIndex = 106;
        this.picImpl.TabStop = false;
        // 
        // rbInline
        // 
        this.rbInline.AutoSize = true;
        this.rbInline.Checked = true;
        this.rbInline.Location = new System.Drawing.Point(33, 20);
        this.rbInline.Name = "rbInline";
        this.rbInline.Size = new System.Drawing.Size(50, 17);
        this.rbInline.TabIndex = 111;
        this.rbInline.TabStop = true;
        this.rbInline.Text = "Inline";
        this.rbInline.UseVisualStyleBackColor = true;
        this.rbInline.CheckedChanged += new System.EventHandler(this.OnParameterChanged);
        // 
        // rbHeaderFile
        // 
        this.rbHeaderFile.AutoSize = true;
        this.rbHeaderFile.Location = new System.Drawing.Point(33, 39);
        this.rbHeaderFile.Name = "rbHeaderFile";
        this.rbHeaderFile.Size = new System.Drawing.Size(86, 17);
        this.rbHeaderFile.TabIndex = 110;
        this.rbHeaderFile.Text = "In header file";
        this.rbHeaderFile.UseVisualStyleBackColor = true;
        this.rbHeaderFile.CheckedChanged += new System.EventHandler(this.OnParameterChanged);
        // 
        // rbSourceFile
        // 
        this.rbSourceFile.AutoSize = true;
        this.rbSourceFile.Location = new System.Drawing.Point(33, 59);
        this.rbSourceFile.Name = "rbSourceFile";
        this.rbSourceFile.Size = new System.Drawing.Size(88, 17);
        this.rbSourceFile.TabIndex = 109;
        this.rbSourceFile.Text = "In source file:";
        this.rbSourceFile.UseVisualStyleBackColor = true;
        this.rbSourceFile.CheckedChanged += new System.EventHandler(this.OnImplLocationChanged);
        // 
        // lblBottomHint
        // 
        this.lblBottomHint.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.lblBottomHint.Location = new System.Drawing.Point(0, 440);
        this.lblBottomHint.Margin = new System.Windows.Forms.Padding(3);
        this.lblBottomHint.Name = "lblBottomHint";
        this.lblBottomHint.Size = new System.Drawing.Size(194, 17);
        this.lblBottomHint.TabIndex = 4;
        this.lblBottomHint.Text = "Alt+Arrows - change scope";
        // 
        // pnlModifiers
        // 
        this.pnlModifiers.Controls.Add(this.cbVirtual);
        this.pnlModifiers.Controls.Add(this.cbConst);
        this.pnlModifiers.Controls.Add(this.cbStatic);
        this.pnlModifiers.Controls.Add(this.label7);
        this.pnlModifiers.Controls.Add(this.picModifiers);
        this.pnlModifiers.Dock = System.Windows.Forms.DockStyle.Top;
        this.pnlModifiers.Location = new System.Drawing.Point(0, 227);
        this.pnlModifiers.Name = "pnlModifiers";
        this.pnlModifiers.Size = new System.Drawing.Size(194, 85);
        this.pnlModifiers.TabIndex = 3;
        // 
        // cbVirtual
        // 
        this.cbVirtual.AutoSize = true;
        this.cbVirtual.Location = new System.Drawing.Point(38, 62);
        this.cbVirtual.Name = "cbVirtual";
        this.cbVirtual.Size = new System.Drawing.Size(76, 17);
        this.cbVirtual.TabIndex = 109;
        this.cbVirtual.Text = "Virtual (F7)";
        this.cbVirtual.UseVisualStyleBackColor = true;
        this.cbVirtual.CheckedChanged += new System.EventHandler(this.OnParameterChanged);
        // 
        // cbConst
        // 
        this.cbConst.AutoSize = true;
        this.cbConst.Location = new System.Drawing.Point(38, 40);
        this.cbConst.Name = "cbConst";
        this.cbConst.Size = new System.Drawing.Size(74, 17);
        this.cbConst.TabIndex = 108;
        this.cbConst.Text = "Const (F6)";
        this.cbConst.UseVisualStyleBackColor = true;
        this.cbConst.CheckedChanged += new System.EventHandler(this.OnParameterChanged);
        // 
        // cbStatic
        // 
        this.cbStatic.AutoSize = true;
        this.cbStatic.Location = new System.Drawing.Point(38, 19);
        this.cbStatic.Name = "cbStatic";
        this.cbStatic.Size = new System.Drawing.Size(74, 17);
        this.cbStatic.TabIndex = 108;
        this.cbStatic.Text = "Static (F5)";
        this.cbStatic.UseVisualStyleBackColor = true;
        this.cbStatic.CheckedChanged += new System.EventHandler(this.OnParameterChanged);
        // 
        // label7
        // 
        this.label7.AutoSize = true;
        this.label7.Location = new System.Drawing.Point(22, 3);
        this.label7.Name = "label7";
        this.label7.Size = new System.Drawing.Size(52, 13);
        this.label7.TabIndex = 107;
        this.label7.Text = "Modifiers:";
        // 
        // picModifiers
        // 
        this.picModifiers.Location = new System.Drawing.Point(0, 2);
        this.picModifiers.Name = "picModifiers";
        this.picModifiers.Size = new System.Drawing.Size(16, 16);
        this.picModifiers.TabIndex = 106;
        this.picModifiers.TabStop = false;
        // 
        // pnlArgMode
        // 
        this.pnlArgMode.Controls.Add(this.label6);
        this.pnlArgMode.Controls.Add(this.picArgMode);
        this.pnlArgMode.Controls.Add(this.radioButton5);
        this.pnlArgMode.Controls.Add(this.radioButton7);
        this.pnlArgMode.Controls.Add(this.radioButton6);
        this.pnlArgMode.Dock = System.Windows.Forms.DockStyle.Top;
        this.pnlArgMode.Location = new System.Drawing.Point(0, 142);
        this.pnlArgMode.Name = "pnlArgMode";
        this.pnlArgMode.Size = new System.Drawing.Size(194, 85);
        this.pnlArgMode.TabIndex = 2;
        // 
        // label6
        // 
        this.label6.AutoSize = true;
        this.label6.Location = new System.Drawing.Point(22, 3);
        this.label6.Name = "label6";
        this.label6.Size = new System.Drawing.Size(154, 13);
        this.label6.TabIndex = 107;
        this.label6.Text = "Pass non-trivial arguments (F4):";
        // 
        // picArgMode
        // 
        this.picArgMode.Location = new System.Drawing.Point(0, 2);
        this.picArgMode.Name = "picArgMode";
        this.picArgMode.Size = new System.Drawing.Size(16, 16);
        this.picArgMode.TabIndex = 106;
        this.picArgMode.TabStop = false;
        // 
        // radioButton5
        // 
        this.radioButton5.AutoSize = true;
        this.radioButton5.Location = new System.Drawing.Point(38, 19);
        this.radioButton5.Name = "radioButton5";
        this.radioButton5.Size = new System.Drawing.Size(85, 17);
        this.radioButton5.TabIndex = 108;
        this.radioButton5.TabStop = true;
        this.radioButton5.Text = "By reference";
        this.radioButton5.UseVisualStyleBackColor = true;
        // 
        // radioButton7
        // 
        this.radioButton7.AutoSize = true;
        this.radioButton7.Location = new System.Drawing.Point(38, 39);
        this.radioButton7.Name = "radioButton7";
        this.radioButton7.Size = new System.Drawing.Size(114, 17);
        this.radioButton7.TabIndex = 108;
        this.radioButton7.TabStop = true;
        this.radioButton7.Text = "By const reference";
        this.radioButton7.UseVisualStyleBackColor = true;
        // 
        // radioButton6
        // 
        this.radioButton6.AutoSize = true;
        this.radioButton6.Location = new System.Drawing.Point(38, 60);
        this.radioButton6.Name = "radioButton6";
        this.radioButton6.Size = new System.Drawing.Size(66, 17);
        this.radioButton6.TabIndex = 108;
        this.radioButton6.TabStop = true;
        this.radioButton6.Text = "By value";
        this.radioButton6.UseVisualStyleBackColor = true;
        // 
        // pnlTypes
        // 
        this.pnlTypes.Controls.Add(this.label5);
        this.pnlTypes.Controls.Add(this.picType);
        this.pnlTypes.Controls.Add(this.radioButton4);
        this.pnlTypes.Controls.Add(this.radioButton3);
        this.pnlTypes.Controls.Add(this.radioButton11);
        this.pnlTypes.Dock = System.Windows.Forms.DockStyle.Top;
        this.pnlTypes.Location = new System.Drawing.Point(0, 63);
        this.pnlTypes.Name = "pnlTypes";
        this.pnlTypes.Size = new System.Drawing.Size(194, 79);
        this.pnlTypes.TabIndex = 1;
        // 
        // label5
        // 
        this.label5.AutoSize = true;
        this.label5.Location = new System.Drawing.Point(22, 3);
        this.label5.Name = "label5";
        this.label5.Size = new System.Drawing.Size(88, 13);
        this.label5.TabIndex = 107;
        this.label5.Text = "Type syntax (F3):";
        // 
        // picType
        // 
        this.picType.Location = new System.Drawing.Point(0, 2);
        this.picType.Name = "picType";
        this.picType.Size = new System.Drawing.Size(16, 16);
        this.picType.TabIndex = 106;
        this.picType.TabStop = false;
        // 
        // radioButton4
        // 
        this.radioButton4.AutoSize = true;
        this.radioButton4.Location = new System.Drawing.Point(38, 19);
        this.radioButton4.Name = "radioButton4";
        this.radioButton4.Size = new System.Drawing.Size(88, 17);
        this.radioButton4.TabIndex = 108;
        this.radioButton4.TabStop = true;
        this.radioButton4.Text = "Shortest alias";
        this.radioButton4.UseVisualStyleBackColor = true;
        // 
        // radioButton3
        // 
        this.radioButton3.AutoSize = true;
        this.radioButton3.Location = new System.Drawing.Point(38, 38);
        this.radioButton3.Name = "radioButton3";
        this.radioButton3.Size = new System.Drawing.Size(96, 17);
        this.radioButton3.TabIndex = 108;
        this.radioButton3.TabStop = true;
        this.radioButton3.Text = "Prefer typedefs";
        this.radioButton3.UseVisualStyleBackColor = true;
        // 
        // radioButton11
        // 
        this.radioButton11.AutoSize = true;
        this.radioButton11.Location = new System.Drawing.Point(38, 57);
        this.radioButton11.Name = "radioButton11";
        this.radioButton11.Size = new System.Drawing.Size(107, 17);
        this.radioButton11.TabIndex = 108;
        this.radioButton11.TabStop = true;
        this.radioButton11.Text = "Resolve typedefs";
        this.radioButton11.UseVisualStyleBackColor = true;
        // 
        // pnlMultiline
        // 
        this.pnlMultiline.Controls.Add(this.radioButton1);
        this.pnlMultiline.Controls.Add(this.radioButton2);
        this.pnlMultiline.Controls.Add(this.label2);
        this.pnlMultiline.Controls.Add(this.pbLineMode);
        this.pnlMultiline.Dock = System.Windows.Forms.DockStyle.Top;
        this.pnlMultiline.Location = new System.Drawing.Point(0, 0);
        this.pnlMultiline.Name = "pnlMultiline";
        this.pnlMultiline.Size = new System.Drawing.Size(194, 63);
        this.pnlMultiline.TabIndex = 0;
        // 
        // radioButton1
        // 
        this.radioButton1.AutoSize = true;
        this.radioButton1.Location = new System.Drawing.Point(38, 19);
        this.radioButton1.Name = "radioButton1";
        this.radioButton1.Size = new System.Drawing.Size(130, 17);
        this.radioButton1.TabIndex = 108;
        this.radioButton1.TabStop = true;
        this.radioButton1.Text = "All arguments together";
        this.radioButton1.UseVisualStyleBackColor = true;
        // 
        // radioButton2
        // 
        this.radioButton2.AutoSize = true;
        this.radioButton2.Location = new System.Drawing.Point(38, 38);
        this.radioButton2.Name = "radioButton2";
        this.radioButton2.Size = new System.Drawing.Size(129, 17);
        this.radioButton2.TabIndex = 108;
        this.radioButton2.TabStop = true;
        this.radioButton2.Text = "One argument per line";
        this.radioButton2.UseVisualStyleBackColor = true;
        // 
        // label2
        // 
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(22, 3);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(101, 13);
        this.label2.TabIndex = 107;
        this.label2.Text = "Multi-line mode (F2):";
        // 
        // pbLineMode
        // 
        this.pbLineMode.Image = ((System.Drawing.Image)(resources.GetObject("pbLineMode.Image")));
        this.pbLineMode.Location = new System.Drawing.Point(0, 2);
        this.pbLineMode.Name = "pbLineMode";
        this.pbLineMode.Size = new System.Drawing.Size(16, 16);
        this.pbLineMode.TabIndex = 106;
        this.pbLineMode.TabStop = false;
        // 
        // groupBox1
        // 
        this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.groupBox1.Controls.Add(this.panel2);
        this.groupBox1.Location = new System.Drawing.Point(598, 3);
        this.groupBox1.Name = "groupBox1";
        this.groupBox1.Size = new System.Drawing.Size(200, 497);
        this.groupBox1.TabIndex = 108;
        this.groupBox1.TabStop = false;
        this.groupBox1.Text = "Advanced";
        // 
        // panel3
        // 
        this.panel3.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.panel3.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
        this.panel3.Controls.Add(this.codeEditor);
        this.panel3.Controls.Add(this.groupBox1);
        this.panel3.Location = new System.Drawing.Point(5, 40);
        this.panel3.Name = "panel3";
        this.panel3.Size = new System.Drawing.Size(805, 507);
        this.panel3.TabIndex = 109;
        // 
        // panel4
        // 
        this.panel4.AutoSize = true;
        this.panel4.Controls.Add(this.cbCommitMode);
        this.panel4.Controls.Add(this.label3);
        this.panel4.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.panel4.Location = new System.Drawing.Point(0, 457);
        this.panel4.Name = "panel4";
        this.panel4.Size = new System.Drawing.Size(194, 21);
        this.panel4.TabIndex = 6;
        // 
        // label3
        // 
        this.label3.Dock = System.Windows.Forms.DockStyle.Left;
        this.label3.Location = new System.Drawing.Point(0, 0);
        this.label3.Margin = new System.Windows.Forms.Padding(3);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(71, 21);
        this.label3.TabIndex = 5;
        this.label3.Text = "Commit with:";
        this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // cbCommitMode
        // 
        this.cbCommitMode.Dock = System.Windows.Forms.DockStyle.Top;
        this.cbCommitMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbCommitMode.FormattingEnabled = true;
        this.cbCommitMode.Items.AddRange(new object[] {
            "Enter",
            "Ctrl-Enter"});
        this.cbCommitMode.Location = new System.Drawing.Point(71, 0);
        this.cbCommitMode.Name = "cbCommitMode";
        this.cbCommitMode.Size = new System.Drawing.Size(123, 21);
        this.cbCommitMode.TabIndex = 6;
        // 
        // CreateMethodStubForm
        // 
        this.ClientSize = new System.Drawing.Size(822, 588);
        this.Controls.Add(this.panel3);
        this.Controls.Add(this.btnRight);
        this.Controls.Add(this.btnDown);
        this.Controls.Add(this.btnLeft);
        this.Controls.Add(this.btnUp);
        this.Controls.Add(this.pictureBox1);
        this.Controls.Add(this.label4);
        this.Controls.Add(this.label1);
        this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
        this.KeyPreview = true;
        this.MinimumSize = new System.Drawing.Size(838, 626);
        this.Name = "CreateMethodStubForm";
        this.ShowIcon = true;
        this.Text = "Create code stub";
        this.Controls.SetChildIndex(this.label1, 0);
        this.Controls.SetChildIndex(this.label4, 0);
        this.Controls.SetChildIndex(this.pictureBox1, 0);
        this.Controls.SetChildIndex(this.btnUp, 0);
        this.Controls.SetChildIndex(this.btnLeft, 0);
        this.Controls.SetChildIndex(this.btnDown, 0);
        this.Controls.SetChildIndex(this.btnRight, 0);
        this.Controls.SetChildIndex(this.panel3, 0);
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
        this.panel2.ResumeLayout(false);
        this.panel2.PerformLayout();
        this.panelImplementation.ResumeLayout(false);
        this.panelImplementation.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.picImpl)).EndInit();
        this.pnlModifiers.ResumeLayout(false);
        this.pnlModifiers.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.picModifiers)).EndInit();
        this.pnlArgMode.ResumeLayout(false);
        this.pnlArgMode.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.picArgMode)).EndInit();
        this.pnlTypes.ResumeLayout(false);
        this.pnlTypes.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.picType)).EndInit();
        this.pnlMultiline.ResumeLayout(false);
        this.pnlMultiline.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.pbLineMode)).EndInit();
        this.groupBox1.ResumeLayout(false);
        this.panel3.ResumeLayout(false);
        this.panel4.ResumeLayout(false);
        this.ResumeLayout(false);
        this.PerformLayout();

	}

}
