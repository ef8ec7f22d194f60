/*
 * Shows a dialog that previews a generated function stub inside the text of a chosen scope, then
 * writes the stub into files when the user accepts. The constructor builds a chain of candidate
 * scopes from the generator's target. Setting TargetFuncInsertionPoints resolves the insertion
 * points of a scope. Setting CurrentPointIndex loads that scope's file into the preview editor,
 * finds the insertion line and regenerates the stub. Option radio buttons and modifier checkboxes
 * write to the shared refactoring settings and call UpdateStubContents. OnAccept inserts the
 * previewed lines, splitting them into declaration and definition unless the implementation is
 * inline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using CppLanguageService;

internal class CreateMethodStubForm: DialogBase
{
	public CreateMethodStubForm(StubSourceBase gen, SourceFileSession session, int absOffset)
	{
		InitializeComponent();
		session.Host.Settings.SynchronizeWithVsSettings();
		_session = session;
		_generator = gen;
		_pointInSourceFile = absOffset;
		_images = session.ParserBackend.ImageList;

		this.CommitWithEnter = session.Host.Settings.Refactoring.CommitWithEnter;
		codePreviewEditor1.SetTokenizer(new Tokenizer(session.Host.GetReservedWordsText(), false));
		CodePreviewEditor.ApplyTheme(codePreviewEditor1, session.Host.EngineInstance.GetCodeVisualSettings(), new Control[0]);

		// _currentFuncInsertionPoints keeps the initial scope, so UpdateModifiersUI can tell when
		// the user has moved to another scope. A null chain makes the setter return early, and the
		// exception below is thrown.
		TargetFuncInsertionPoints = _currentFuncInsertionPoints = ScopeNode.BuildChain(gen.TargetPlace, gen.IsTargetFunction, session.FilePath);
		if (_currentFuncInsertionPoints == null)
			throw new Exception("Cannot build a list of insertion points for the stub.");
		IList<StubSignature.Member> paramsData = gen.ParameterTypes ?? new StubSignature.Member[0];
		// The line-mode choice only matters with two or more parameters. Index 1 selects the
		// second radio button in pnlMultiline, one argument per line.
		if (paramsData.Count > 1)
			BindPanelToSetting(pnlMultiline, session.Host.Settings.Refactoring.OneLinePerArgument ? 1 : 0, (int v) => { session.Host.Settings.Refactoring.OneLinePerArgument = (v != 0); }, Keys.F2);
		else
			pnlMultiline.Visible = false;

		if (paramsData.Count > 0)
		{
			// Each enum's integer value is used as the position of a radio button within its
			// panel, so the enum order and the order in which buttons are added must agree.
			BindPanelToSetting(pnlTypes, (int)session.Host.Settings.Refactoring.TypePolicy, (int val) => { session.Host.Settings.Refactoring.TypePolicy = (CppLanguageServiceSettings.TypeSelectionPolicy)val; }, Keys.F3);
			BindPanelToSetting(pnlArgMode, (int)session.Host.Settings.Refactoring.ArgMode, (int val) => { session.Host.Settings.Refactoring.ArgMode = (CppLanguageServiceSettings.ArgumentMode)val; }, Keys.F4);
		}
		else
			pnlTypes.Visible = pnlArgMode.Visible = false;
		// These keys toggle a checkbox, or cycle the implementation radio buttons;
		// ProcessDialogKey dispatches them.
		_registeredHotkeys[Keys.F5] = this.cbStatic;
		_registeredHotkeys[Keys.F6] = this.cbConst;
		_registeredHotkeys[Keys.F7] = this.cbVirtual;
		_registeredHotkeys[Keys.F8] = this.pnlImplementation;

		// With no modifiers implied by the generator, the modifiers panel is hidden and all three
		// boxes are cleared.
		if (gen.Modifiers == 0)
		{
			pnlModifiers.Visible = false;
			cbStatic.Checked = cbVirtual.Checked = cbConst.Checked = false;
		}

		// Any failure while indexing the image list is swallowed, leaving those pictures empty.
		try
		{
			picType.Image = _images.Images[120];
			picArgMode.Image = _images.Images[42];
			picImpl.Image = _images.Images[90];
			picModifiers.Image = _images.Images[72];
		}
		catch
		{
		}
	}

	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		// Focus goes to the preview editor so typing lands in the stub at once.
		codePreviewEditor1.Focus();
	}

	/// <summary>
	/// Numbers the panel's RadioButtons from 0 in Controls order, skipping other controls, and
	/// keeps each index in Tag. The initial button is checked before any handler is attached, so
	/// setup neither calls the setter nor regenerates. An out-of-range initial index leaves no
	/// button checked.
	/// </summary>
	private void BindPanelToSetting(Panel p, int initialControlIndex, Action<int> setter, Keys secondaryHotkey)
	{
		int index = 0;
		foreach (object o in p.Controls)
		{
			if (o is RadioButton)
			{
				if (index == initialControlIndex)
					(o as RadioButton).Checked = true;
				(o as RadioButton).Tag = index;
				++index;
				(o as RadioButton).CheckedChanged += (object sender, EventArgs args) =>
				{
					if ((sender as RadioButton).Checked)
					{
						setter((int)((sender as RadioButton).Tag));
						UpdateStubContents();
					}
				};
			}
		}
		_registeredHotkeys[secondaryHotkey] = p;
	}

	/// <summary>
	/// Index 0 is "Enter" and index 1 is "Ctrl-Enter", following the Items order set in
	/// InitializeComponent.
	/// </summary>
	bool CommitWithEnter
	{
		get
		{
			return cbCommitMode.SelectedIndex == 0;
		}
		set
		{
			cbCommitMode.SelectedIndex = (value ? 0 : 1);
		}
	}

	/// <summary>
	/// In Ctrl-Enter mode, returning false for a plain Enter lets the editor receive it as text.
	/// Ctrl+Enter is rewritten to Enter so the base dialog handles it as commit. Hotkeys act only
	/// on enabled, visible targets, and the key is still passed to the base afterwards.
	/// </summary>
	protected override bool ProcessDialogKey(Keys keyData)
	{
		if (!this.CommitWithEnter)
		{
			if (keyData == Keys.Enter && ActiveControl == codePreviewEditor1)
				return false;
			if (keyData == (Keys.Control | Keys.Enter))
				keyData = Keys.Enter;
		}
		Control target;
		if (_registeredHotkeys.TryGetValue(keyData, out target) && target.Enabled && target.Visible)
		{
			if (target is CheckBox)
			{
				CheckBox cb = target as CheckBox;
				cb.Checked = !cb.Checked;
			}
			else if (target is Panel)
			{
				RadioButton[] rbs = (target as Panel).Controls.OfType<object>().Select(o => o as RadioButton).Where(t => t != null).ToArray();
				for (int i = 0; i < rbs.Length; ++i)
				{
					if (rbs[i].Checked)
					{
						// Moves to the next button and wraps around: with 3 buttons and index 2
						// checked, (2+1)%3 selects 0. If no button is checked, nothing changes.
						rbs[(i + 1) % rbs.Length].Checked = true;
						break;
					}
				}
			}
		}
		return base.ProcessDialogKey(keyData);
	}

	protected override void OnAccept(object sender, EventArgs e)
	{
		// The commit mode is saved before any insertion, so it persists even if insertion fails.
		_session.Host.Settings.Refactoring.CommitWithEnter = this.CommitWithEnter;
		_session.Host.Settings.Save();
		try
		{
			if (rbSourceFile.Checked && cbFileName.SelectedItem == null)
				throw new Exception("Source file not selected");

			// _implFilePath stays null until CurrentPointIndex has loaded a scope successfully;
			// until then, accepting writes nothing.
			if (_implFilePath != null)
			{
				string[] lines = codePreviewEditor1.GetLines();
				if (rbInline.Checked)
				{
					TextBufferHelpers.InsertLinesIntoFile(_session.Host, _implFilePath, _currentPointInImpl.LineIndex, lines, 0);
				}
				else
				{
					// Everything from the first '=' in the scope name is dropped before the name
					// is passed on; for example, "A=B" becomes "A".
					string access = _targetFuncInsertionPoints.Source.Name;
					int equalPos;
					if (!string.IsNullOrEmpty(access))
					{
						// strip the extra characters
						equalPos = access.IndexOf('=');
						if (equalPos != -1)
							access = access.Substring(0, equalPos);
					}

					// Key holds the lines for the insertion point in the scope's file. Value holds
					// the lines appended (offset -1) to either the chosen source file or the same
					// header.
					var linesSplit = _generator.PrepareContentFromLines(lines, access, _currentPointInImpl.Text);
					TextBufferHelpers.InsertLinesIntoFile(_session.Host, _implFilePath, _currentPointInImpl.LineIndex, linesSplit.Key, 0);

					if (rbSourceFile.Checked)
						TextBufferHelpers.InsertLinesIntoFile(_session.Host, (cbFileName.SelectedItem as SourceFileItem).FilePath,
							-1, linesSplit.Value, 0);
					else if (rbHeaderFile.Checked)
						TextBufferHelpers.InsertLinesIntoFile(_session.Host, _implFilePath,
							-1, linesSplit.Value, 0);
				}
			}
		}
		catch (Exception ex)
		{
			_session.ParserBackend.CodeGenerationLog.LogException(ex, "while trying to generate declaration/definition");
			CppLanguageEngine.ReportException(ex, false);
			// DialogResult.None keeps the dialog open, and returning skips base.OnAccept.
			this.DialogResult = DialogResult.None;
			return;
		}

		base.OnAccept(sender, e);
	}

	private ScopeNode _targetFuncInsertionPoints, _currentFuncInsertionPoints;
	private ImageList _images;
	private int _currentPointIndex;
	private SourceFileSession _session;
	private int _pointInSourceFile;
	private CodePreviewEditor.LineMatch _currentPointInImpl;
	private string _implFilePath;
	private Dictionary<Keys, Control> _registeredHotkeys = new Dictionary<Keys, Control>();
	private StubSourceBase _generator;

	/// <summary>
	/// The left button follows Next and the right button follows Previous. The insertion point
	/// defaults to the last one resolved in the new scope.
	/// </summary>
	ScopeNode TargetFuncInsertionPoints
	{
		get { return _targetFuncInsertionPoints; }
		set
		{
			_targetFuncInsertionPoints = value;
			if (value == null)
				return;
			this.btnLeft.Enabled = _targetFuncInsertionPoints.Next != null;
			this.btnRight.Enabled = _targetFuncInsertionPoints.Previous != null;
			var scopeInfo = value.ResolveBoundaries(_session, _pointInSourceFile);
			CurrentPointIndex = scopeInfo.Key.Count - 1;

			if (value.Source.Name == null)
				label4.Text = "(global scope)";
			else
				label4.Text = IdentifierName.GetDisplayName(value.Source.Name, null);
			// The mapped kind times 6 selects the scope icon, which is shown only if the index
			// falls inside the image list.
			int backIcon = (int)SymbolCompletionItem.MapTypeKind(value.Source.Kind) * 6;
			if (backIcon >= 0 && backIcon < _images.Images.Count)
				this.pictureBox1.Image = _images.Images[backIcon];
			else
				this.pictureBox1.Image = null;

		}
	}

	/// <summary>
	/// The setter clamps the value to [0, Count-1]. For example, with 3 points, 5 becomes 2 and -1
	/// becomes 0. Failures after clamping are logged and reported rather than thrown.
	/// </summary>
	int CurrentPointIndex
	{
		get
		{
			return _currentPointIndex;
		}
		set
		{
			var scopeInfo = _targetFuncInsertionPoints.ResolveBoundaries(_session, _pointInSourceFile);

			var otherPoints = scopeInfo.Key;
			if (_targetFuncInsertionPoints != null && value >= otherPoints.Count)
				value = otherPoints.Count - 1;
			if (value < 0)
				value = 0;
			this.btnUp.Enabled = value > 0;
			this.btnDown.Enabled = !(_targetFuncInsertionPoints == null || value >= otherPoints.Count - 1);
			_currentPointIndex = value;
			try
			{
				JalsaVioBackend.SourceText source = _session.ParserBackend.LoadSourceText(_targetFuncInsertionPoints.Source.FileName);
				var pos = new int[] { otherPoints[_currentPointIndex].Position, scopeInfo.Value.End };
				// An end before the start is widened to int.MaxValue. MapOffsets then remaps both
				// entries of the array in place against the file's bytes.
				if (pos[1] < pos[0])
					pos[1] = int.MaxValue;
				ValueMapper.MapOffsets(source.Bytes, pos);


				// Indentation forward is off at global scope. Elsewhere it is on only when block
				// contents are indented but braces are not.
				bool fwd = _targetFuncInsertionPoints.Source.Name == null
					? false /*don't indent at the global scope*/
					: _session.Host.Settings.Formatting.Indentation.IndentBlockContents && !_session.Host.Settings.Formatting.Indentation.IndentBraces;
				codePreviewEditor1.SetText(source.Text);
				_currentPointInImpl = codePreviewEditor1.FindLine(pos[0], !otherPoints[_currentPointIndex].IsStart, pos[1],
					fwd, _session.IndentSize, _session.UseTabs);
				_implFilePath = _targetFuncInsertionPoints.Source.FileName;
				// The lowercased extension test means a scope in a file such as .cpp or .C forces
				// an inline implementation and hides the choice of implementation.
				if (Path.GetExtension(_targetFuncInsertionPoints.Source.FileName).ToLower().StartsWith(".c"))
				{
					rbInline.Checked = true;
					pnlImplementation.Visible = false;
				}
				else
				{
					rbHeaderFile.Text = "In " + Path.GetFileName(_targetFuncInsertionPoints.Source.FileName);
					pnlImplementation.Visible = true;
					// The source file list is filled only once per dialog, keeping files whose
					// extension the engine accepts.
					if (cbFileName.Items.Count == 0)
					{
						CppLanguageEngine engine = _session.Host;
						foreach (string path in _session.ParserBackend.GetSourceFiles())
						{
							if (engine.IsEnabledSource(Path.GetExtension(path)))
								cbFileName.Items.Add(new SourceFileItem(path));
						}
					}
					{
						// Preselects a source file whose name without extension matches the
						// header's; for example, Widget.h selects widget.cpp. Without a match, the
						// first item is used.
						string select = Path.GetFileNameWithoutExtension(_targetFuncInsertionPoints.Source.FileName).ToLower();
						if (cbFileName.Items.Count > 0)
							cbFileName.SelectedIndex = 0;
						for (int i = 0; i < cbFileName.Items.Count; ++i)
							if ((cbFileName.Items[i] as SourceFileItem).FileNameKey == select)
							{
								cbFileName.SelectedIndex = i;
								break;
							}
					}
				}
				UpdateStubContents();
				UpdateModifiersUI();
			}
			catch (Exception ex)
			{
				_session.ParserBackend.CodeGenerationLog.LogException(ex, null);
				CppLanguageEngine.ReportException(ex, false);
			}
		}
	}

	/// <summary>
	/// Builds one indent unit, either a tab or IndentSize spaces, and collects modifier flags from
	/// the checkboxes. A definition is generated only when the implementation is inline. The result
	/// is loaded at the insertion line.
	/// </summary>
	private void UpdateStubContents()
	{
		string tabSize;
		if (_session.UseTabs)
			tabSize = "\t";
		else
			tabSize = new string(' ', _session.IndentSize);
		MethodFlags modifiers = MethodFlags.None;
		if (cbStatic.Checked)
			modifiers |= MethodFlags.Static;
		if (cbConst.Checked)
			modifiers |= MethodFlags.Const;
		if (cbVirtual.Checked)
			modifiers |= MethodFlags.Virtual;
		bool genDefinition = rbInline.Checked;
		codePreviewEditor1.LoadLines(_generator.Generate(
				modifiers,
				genDefinition, tabSize,
				_currentPointInImpl.Text), _currentPointInImpl.LineIndex);
		codePreviewEditor1.Focus();
	}

	private void OnBtnLeftClicked(object sender, EventArgs e)
	{
		if (TargetFuncInsertionPoints.Next != null)
			TargetFuncInsertionPoints = TargetFuncInsertionPoints.Next;
	}

	private void OnBtnRightClicked(object sender, EventArgs e)
	{
		if (TargetFuncInsertionPoints.Previous != null)
			TargetFuncInsertionPoints = TargetFuncInsertionPoints.Previous;
	}

	private void OnMoveScopeUpClicked(object sender, EventArgs e)
	{
		// The setter's clamp makes this a no-op at the first point.
		--CurrentPointIndex;
	}

	private void OnMoveScopeDownClicked(object sender, EventArgs e)
	{
		++CurrentPointIndex;
	}

	private void OnOptionChanged(object sender, EventArgs e)
	{
		UpdateStubContents();
		UpdateModifiersUI();
	}

	/// <summary>
	/// Changing Checked here raises CheckedChanged, which reruns this method through
	/// OnOptionChanged; the second pass assigns the same states, so it settles.
	/// </summary>
	void UpdateModifiersUI()
	{
		// update modifiers
		MethodFlags impliesMods = _generator.Modifiers;
		bool isClassScope = _targetFuncInsertionPoints.Source.Kind == SymbolKind.Class || _targetFuncInsertionPoints.Source.Kind == SymbolKind.Struct;
		if ((impliesMods & MethodFlags.Static) != 0)
		{
			// Static is forced on and locked in a class scope when the scope differs from the
			// initial one, or when the generator demands ForceStatic.
			if (isClassScope && (this._targetFuncInsertionPoints != this._currentFuncInsertionPoints || (impliesMods & MethodFlags.ForceStatic) != 0))
			{
				this.cbStatic.Checked = true;
				this.cbStatic.Enabled = false;
			}
			else
				this.cbStatic.Enabled = true;
		}
		else
			this.cbStatic.Checked = this.cbStatic.Enabled = false;
		// Const and virtual are cleared and disabled for a static method, outside a class or
		// struct, or when the generator does not allow them.
		if (this.cbStatic.Checked || !isClassScope || (impliesMods & MethodFlags.Const) != MethodFlags.Const)
			this.cbConst.Enabled = this.cbConst.Checked = false;
		else
			this.cbConst.Enabled = true;
		if (this.cbStatic.Checked || !isClassScope || (impliesMods & MethodFlags.Virtual) != MethodFlags.Virtual)
			this.cbVirtual.Enabled = this.cbVirtual.Checked = false;
		else
			this.cbVirtual.Enabled = true;
	}

	private void OnImplementationOptionChanged(object sender, EventArgs e)
	{
		OnOptionChanged(sender, e);
		// The file list can be used only when the separate source file option is chosen.
		cbFileName.Enabled = rbSourceFile.Checked;
	}

	protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
	{
		base.OnPreviewKeyDown(e);
	}

	protected override bool IsInputChar(char c)
	{
		return base.IsInputChar(c);
	}

	protected override bool IsInputKey(Keys keyData)
	{
		return base.IsInputKey(keyData);
	}

	/// <summary>
	/// Alt+arrows in the editor do what the four scope buttons do, and mark the key as handled.
	/// </summary>
	private void OnEditorWithContentShortcutKeyPressed(KeyEventArgs e, ref bool handled)
	{
		if (e.Alt)
			switch (e.KeyCode)
			{
				case Keys.Up:
					OnMoveScopeUpClicked(null, null);
					handled = true;
					break;
				case Keys.Down:
					OnMoveScopeDownClicked(null, null);
					handled = true;
					break;
				case Keys.Left:
					OnBtnLeftClicked(null, null);
					handled = true;
					break;
				case Keys.Right:
					OnBtnRightClicked(null, null);
					handled = true;
					break;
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

	/// <summary>
	/// FileNameKey is the lowercased name without extension, matched against the header's name.
	/// ToString supplies the text shown in the combo box.
	/// </summary>
	private class SourceFileItem
	{
		public readonly string FilePath;
		public readonly string FileNameKey;

		public SourceFileItem(string path)
		{
			FilePath = path;
			FileNameKey = Path.GetFileNameWithoutExtension(path).ToLower();
		}

		public override string ToString()
		{
			return Path.GetFileName(FilePath);
		}
	}

	private System.ComponentModel.IContainer components = null;
	private Label label1;
	private PictureBox pictureBox1;
	private Label label4;
	private Button btnUp;
	private Button btnDown;
	private Button btnLeft;
	private Button btnRight;
	private Panel panel2;
	private Label label8;
	private Panel pnlImplementation;
	private ComboBox cbFileName;
	private Label label10;
	private PictureBox picImpl;
	private RadioButton rbInline;
	private RadioButton rbHeaderFile;
	private RadioButton rbSourceFile;
	private Label lblBottomHint;
	private Panel pnlModifiers;
	private CheckBox cbVirtual;
	private CheckBox cbConst;
	private CheckBox cbStatic;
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
	private GroupBox groupBox1;
	private Panel panel3;
	private CodePreviewEditor codePreviewEditor1;
	private Panel panel4;
	private Label label3;
	private ComboBox cbCommitMode;

	/// <summary>
	/// The order in which radio buttons are added to each panel sets the indices BindPanelToSetting
	/// assigns. KeyPreview lets the form see hotkeys before its child controls do.
	/// </summary>
	private void InitializeComponent()
	{
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CreateMethodStubForm));
		EditorLookAndFeel editorLookAndFeel1 = new EditorLookAndFeel();
		this.label1 = new Label();
		this.pictureBox1 = new PictureBox();
		this.label4 = new Label();
		this.btnUp = new Button();
		this.btnDown = new Button();
		this.btnLeft = new Button();
		this.btnRight = new Button();
		this.panel2 = new Panel();
		this.label8 = new Label();
		this.pnlImplementation = new Panel();
		this.cbFileName = new ComboBox();
		this.label10 = new Label();
		this.picImpl = new PictureBox();
		this.rbInline = new RadioButton();
		this.rbHeaderFile = new RadioButton();
		this.rbSourceFile = new RadioButton();
		this.lblBottomHint = new Label();
		this.pnlModifiers = new Panel();
		this.cbVirtual = new CheckBox();
		this.cbConst = new CheckBox();
		this.cbStatic = new CheckBox();
		this.label7 = new Label();
		this.picModifiers = new PictureBox();
		this.pnlArgMode = new Panel();
		this.label6 = new Label();
		this.picArgMode = new PictureBox();
		this.radioButton5 = new RadioButton();
		this.radioButton7 = new RadioButton();
		this.radioButton6 = new RadioButton();
		this.pnlTypes = new Panel();
		this.label5 = new Label();
		this.picType = new PictureBox();
		this.radioButton4 = new RadioButton();
		this.radioButton3 = new RadioButton();
		this.radioButton11 = new RadioButton();
		this.pnlMultiline = new Panel();
		this.radioButton1 = new RadioButton();
		this.radioButton2 = new RadioButton();
		this.label2 = new Label();
		this.pbLineMode = new PictureBox();
		this.groupBox1 = new GroupBox();
		this.panel3 = new Panel();
		this.codePreviewEditor1 = new CodePreviewEditor();
		this.panel4 = new Panel();
		this.label3 = new Label();
		this.cbCommitMode = new ComboBox();
		((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
		this.panel2.SuspendLayout();
		this.pnlImplementation.SuspendLayout();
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
		// label1
		// 
		this.label1.AutoSize = true;
		this.label1.Location = new Point(12, 12);
		this.label1.Name = "label1";
		this.label1.Size = new Size(41, 13);
		this.label1.TabIndex = 101;
		this.label1.Text = "Scope:";
		// 
		// pictureBox1
		// 
		this.pictureBox1.Location = new Point(59, 11);
		this.pictureBox1.Name = "pictureBox1";
		this.pictureBox1.Size = new Size(16, 16);
		this.pictureBox1.TabIndex = 105;
		this.pictureBox1.TabStop = false;
		// 
		// label4
		// 
		this.label4.AutoSize = true;
		this.label4.Location = new Point(81, 12);
		this.label4.Name = "label4";
		this.label4.Size = new Size(73, 13);
		this.label4.TabIndex = 101;
		this.label4.Text = "(global scope)";
		// 
		// btnUp
		// 
		this.btnUp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		this.btnUp.Image = (Image)resources.GetObject("btnUp.Image");
		this.btnUp.Location = new Point(756, 8);
		this.btnUp.Name = "btnUp";
		this.btnUp.Size = new Size(24, 24);
		this.btnUp.TabIndex = 106;
		this.btnUp.UseVisualStyleBackColor = true;
		this.btnUp.Click += new EventHandler(this.OnMoveScopeUpClicked);
		// 
		// btnDown
		// 
		this.btnDown.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		this.btnDown.Image = (Image)resources.GetObject("btnDown.Image");
		this.btnDown.Location = new Point(786, 8);
		this.btnDown.Name = "btnDown";
		this.btnDown.Size = new Size(24, 24);
		this.btnDown.TabIndex = 106;
		this.btnDown.UseVisualStyleBackColor = true;
		this.btnDown.Click += new EventHandler(this.OnMoveScopeDownClicked);
		// 
		// btnLeft
		// 
		this.btnLeft.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		this.btnLeft.Image = (Image)resources.GetObject("btnLeft.Image");
		this.btnLeft.Location = new Point(696, 8);
		this.btnLeft.Name = "btnLeft";
		this.btnLeft.Size = new Size(24, 24);
		this.btnLeft.TabIndex = 106;
		this.btnLeft.UseVisualStyleBackColor = true;
		this.btnLeft.Click += new EventHandler(this.OnBtnLeftClicked);
		// 
		// btnRight
		// 
		this.btnRight.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		this.btnRight.Image = (Image)resources.GetObject("btnRight.Image");
		this.btnRight.Location = new Point(726, 8);
		this.btnRight.Name = "btnRight";
		this.btnRight.Size = new Size(24, 24);
		this.btnRight.TabIndex = 106;
		this.btnRight.UseVisualStyleBackColor = true;
		this.btnRight.Click += new EventHandler(this.OnBtnRightClicked);
		// 
		// panel2
		// 
		this.panel2.Controls.Add(this.label8);
		this.panel2.Controls.Add(this.pnlImplementation);
		this.panel2.Controls.Add(this.lblBottomHint);
		this.panel2.Controls.Add(this.pnlModifiers);
		this.panel2.Controls.Add(this.pnlArgMode);
		this.panel2.Controls.Add(this.pnlTypes);
		this.panel2.Controls.Add(this.pnlMultiline);
		this.panel2.Controls.Add(this.panel4);
		this.panel2.Dock = DockStyle.Fill;
		this.panel2.Location = new Point(3, 16);
		this.panel2.Margin = new Padding(0);
		this.panel2.Name = "panel2";
		this.panel2.Size = new Size(194, 478);
		this.panel2.TabIndex = 107;
		// 
		// label8
		// 
		this.label8.Dock = DockStyle.Bottom;
		this.label8.Location = new Point(0, 423);
		this.label8.Name = "label8";
		this.label8.Size = new Size(194, 17);
		this.label8.TabIndex = 4;
		this.label8.Text = "TAB - jump between arguments";
		// 
		// pnlImplementation
		// 
		this.pnlImplementation.Controls.Add(this.cbFileName);
		this.pnlImplementation.Controls.Add(this.label10);
		this.pnlImplementation.Controls.Add(this.picImpl);
		this.pnlImplementation.Controls.Add(this.rbInline);
		this.pnlImplementation.Controls.Add(this.rbHeaderFile);
		this.pnlImplementation.Controls.Add(this.rbSourceFile);
		this.pnlImplementation.Dock = DockStyle.Top;
		this.pnlImplementation.Location = new Point(0, 312);
		this.pnlImplementation.Name = "pnlImplementation";
		this.pnlImplementation.Size = new Size(194, 106);
		this.pnlImplementation.TabIndex = 5;
		// 
		// cbFileName
		// 
		this.cbFileName.DropDownStyle = ComboBoxStyle.DropDownList;
		this.cbFileName.Enabled = false;
		this.cbFileName.FormattingEnabled = true;
		this.cbFileName.Location = new Point(55, 82);
		this.cbFileName.Name = "cbFileName";
		this.cbFileName.Size = new Size(136, 21);
		this.cbFileName.TabIndex = 112;
		// 
		// label10
		// 
		this.label10.AutoSize = true;
		this.label10.Location = new Point(22, 3);
		this.label10.Name = "label10";
		this.label10.Size = new Size(102, 13);
		this.label10.TabIndex = 107;
		this.label10.Text = "Implementation (F8):";
		// 
		// picImpl
		// 
		this.picImpl.Location = new Point(0, 2);
		this.picImpl.Name = "picImpl";
		this.picImpl.Size = new Size(16, 16);
		this.picImpl.TabIndex = 106;
		this.picImpl.TabStop = false;
		// 
		// rbInline
		// 
		this.rbInline.AutoSize = true;
		this.rbInline.Checked = true;
		this.rbInline.Location = new Point(33, 20);
		this.rbInline.Name = "rbInline";
		this.rbInline.Size = new Size(50, 17);
		this.rbInline.TabIndex = 111;
		this.rbInline.TabStop = true;
		this.rbInline.Text = "Inline";
		this.rbInline.UseVisualStyleBackColor = true;
		this.rbInline.CheckedChanged += new EventHandler(this.OnOptionChanged);
		// 
		// rbHeaderFile
		// 
		this.rbHeaderFile.AutoSize = true;
		this.rbHeaderFile.Location = new Point(33, 39);
		this.rbHeaderFile.Name = "rbHeaderFile";
		this.rbHeaderFile.Size = new Size(86, 17);
		this.rbHeaderFile.TabIndex = 110;
		this.rbHeaderFile.Text = "In header file";
		this.rbHeaderFile.UseVisualStyleBackColor = true;
		this.rbHeaderFile.CheckedChanged += new EventHandler(this.OnOptionChanged);
		// 
		// rbSourceFile
		// 
		this.rbSourceFile.AutoSize = true;
		this.rbSourceFile.Location = new Point(33, 59);
		this.rbSourceFile.Name = "rbSourceFile";
		this.rbSourceFile.Size = new Size(88, 17);
		this.rbSourceFile.TabIndex = 109;
		this.rbSourceFile.Text = "In source file:";
		this.rbSourceFile.UseVisualStyleBackColor = true;
		this.rbSourceFile.CheckedChanged += new EventHandler(this.OnImplementationOptionChanged);
		// 
		// lblBottomHint
		// 
		this.lblBottomHint.Dock = DockStyle.Bottom;
		this.lblBottomHint.Location = new Point(0, 440);
		this.lblBottomHint.Margin = new Padding(3);
		this.lblBottomHint.Name = "lblBottomHint";
		this.lblBottomHint.Size = new Size(194, 17);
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
		this.pnlModifiers.Dock = DockStyle.Top;
		this.pnlModifiers.Location = new Point(0, 227);
		this.pnlModifiers.Name = "pnlModifiers";
		this.pnlModifiers.Size = new Size(194, 85);
		this.pnlModifiers.TabIndex = 3;
		// 
		// cbVirtual
		// 
		this.cbVirtual.AutoSize = true;
		this.cbVirtual.Location = new Point(38, 62);
		this.cbVirtual.Name = "cbVirtual";
		this.cbVirtual.Size = new Size(76, 17);
		this.cbVirtual.TabIndex = 109;
		this.cbVirtual.Text = "Virtual (F7)";
		this.cbVirtual.UseVisualStyleBackColor = true;
		this.cbVirtual.CheckedChanged += new EventHandler(this.OnOptionChanged);
		// 
		// cbConst
		// 
		this.cbConst.AutoSize = true;
		this.cbConst.Location = new Point(38, 40);
		this.cbConst.Name = "cbConst";
		this.cbConst.Size = new Size(74, 17);
		this.cbConst.TabIndex = 108;
		this.cbConst.Text = "Const (F6)";
		this.cbConst.UseVisualStyleBackColor = true;
		this.cbConst.CheckedChanged += new EventHandler(this.OnOptionChanged);
		// 
		// cbStatic
		// 
		this.cbStatic.AutoSize = true;
		this.cbStatic.Location = new Point(38, 19);
		this.cbStatic.Name = "cbStatic";
		this.cbStatic.Size = new Size(74, 17);
		this.cbStatic.TabIndex = 108;
		this.cbStatic.Text = "Static (F5)";
		this.cbStatic.UseVisualStyleBackColor = true;
		this.cbStatic.CheckedChanged += new EventHandler(this.OnOptionChanged);
		// 
		// label7
		// 
		this.label7.AutoSize = true;
		this.label7.Location = new Point(22, 3);
		this.label7.Name = "label7";
		this.label7.Size = new Size(52, 13);
		this.label7.TabIndex = 107;
		this.label7.Text = "Modifiers:";
		// 
		// picModifiers
		// 
		this.picModifiers.Location = new Point(0, 2);
		this.picModifiers.Name = "picModifiers";
		this.picModifiers.Size = new Size(16, 16);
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
		this.pnlArgMode.Dock = DockStyle.Top;
		this.pnlArgMode.Location = new Point(0, 142);
		this.pnlArgMode.Name = "pnlArgMode";
		this.pnlArgMode.Size = new Size(194, 85);
		this.pnlArgMode.TabIndex = 2;
		// 
		// label6
		// 
		this.label6.AutoSize = true;
		this.label6.Location = new Point(22, 3);
		this.label6.Name = "label6";
		this.label6.Size = new Size(154, 13);
		this.label6.TabIndex = 107;
		this.label6.Text = "Pass non-trivial arguments (F4):";
		// 
		// picArgMode
		// 
		this.picArgMode.Location = new Point(0, 2);
		this.picArgMode.Name = "picArgMode";
		this.picArgMode.Size = new Size(16, 16);
		this.picArgMode.TabIndex = 106;
		this.picArgMode.TabStop = false;
		// 
		// radioButton5
		// 
		this.radioButton5.AutoSize = true;
		this.radioButton5.Location = new Point(38, 19);
		this.radioButton5.Name = "radioButton5";
		this.radioButton5.Size = new Size(85, 17);
		this.radioButton5.TabIndex = 108;
		this.radioButton5.TabStop = true;
		this.radioButton5.Text = "By reference";
		this.radioButton5.UseVisualStyleBackColor = true;
		// 
		// radioButton7
		// 
		this.radioButton7.AutoSize = true;
		this.radioButton7.Location = new Point(38, 39);
		this.radioButton7.Name = "radioButton7";
		this.radioButton7.Size = new Size(114, 17);
		this.radioButton7.TabIndex = 108;
		this.radioButton7.TabStop = true;
		this.radioButton7.Text = "By const reference";
		this.radioButton7.UseVisualStyleBackColor = true;
		// 
		// radioButton6
		// 
		this.radioButton6.AutoSize = true;
		this.radioButton6.Location = new Point(38, 60);
		this.radioButton6.Name = "radioButton6";
		this.radioButton6.Size = new Size(66, 17);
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
		this.pnlTypes.Dock = DockStyle.Top;
		this.pnlTypes.Location = new Point(0, 63);
		this.pnlTypes.Name = "pnlTypes";
		this.pnlTypes.Size = new Size(194, 79);
		this.pnlTypes.TabIndex = 1;
		// 
		// label5
		// 
		this.label5.AutoSize = true;
		this.label5.Location = new Point(22, 3);
		this.label5.Name = "label5";
		this.label5.Size = new Size(88, 13);
		this.label5.TabIndex = 107;
		this.label5.Text = "Type syntax (F3):";
		// 
		// picType
		// 
		this.picType.Location = new Point(0, 2);
		this.picType.Name = "picType";
		this.picType.Size = new Size(16, 16);
		this.picType.TabIndex = 106;
		this.picType.TabStop = false;
		// 
		// radioButton4
		// 
		this.radioButton4.AutoSize = true;
		this.radioButton4.Location = new Point(38, 19);
		this.radioButton4.Name = "radioButton4";
		this.radioButton4.Size = new Size(88, 17);
		this.radioButton4.TabIndex = 108;
		this.radioButton4.TabStop = true;
		this.radioButton4.Text = "Shortest alias";
		this.radioButton4.UseVisualStyleBackColor = true;
		// 
		// radioButton3
		// 
		this.radioButton3.AutoSize = true;
		this.radioButton3.Location = new Point(38, 38);
		this.radioButton3.Name = "radioButton3";
		this.radioButton3.Size = new Size(96, 17);
		this.radioButton3.TabIndex = 108;
		this.radioButton3.TabStop = true;
		this.radioButton3.Text = "Prefer typedefs";
		this.radioButton3.UseVisualStyleBackColor = true;
		// 
		// radioButton11
		// 
		this.radioButton11.AutoSize = true;
		this.radioButton11.Location = new Point(38, 57);
		this.radioButton11.Name = "radioButton11";
		this.radioButton11.Size = new Size(107, 17);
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
		this.pnlMultiline.Dock = DockStyle.Top;
		this.pnlMultiline.Location = new Point(0, 0);
		this.pnlMultiline.Name = "pnlMultiline";
		this.pnlMultiline.Size = new Size(194, 63);
		this.pnlMultiline.TabIndex = 0;
		// 
		// radioButton1
		// 
		this.radioButton1.AutoSize = true;
		this.radioButton1.Location = new Point(38, 19);
		this.radioButton1.Name = "radioButton1";
		this.radioButton1.Size = new Size(130, 17);
		this.radioButton1.TabIndex = 108;
		this.radioButton1.TabStop = true;
		this.radioButton1.Text = "All arguments together";
		this.radioButton1.UseVisualStyleBackColor = true;
		// 
		// radioButton2
		// 
		this.radioButton2.AutoSize = true;
		this.radioButton2.Location = new Point(38, 38);
		this.radioButton2.Name = "radioButton2";
		this.radioButton2.Size = new Size(129, 17);
		this.radioButton2.TabIndex = 108;
		this.radioButton2.TabStop = true;
		this.radioButton2.Text = "One argument per line";
		this.radioButton2.UseVisualStyleBackColor = true;
		// 
		// label2
		// 
		this.label2.AutoSize = true;
		this.label2.Location = new Point(22, 3);
		this.label2.Name = "label2";
		this.label2.Size = new Size(101, 13);
		this.label2.TabIndex = 107;
		this.label2.Text = "Multi-line mode (F2):";
		// 
		// pbLineMode
		// 
		this.pbLineMode.Image = (Image)resources.GetObject("pbLineMode.Image");
		this.pbLineMode.Location = new Point(0, 2);
		this.pbLineMode.Name = "pbLineMode";
		this.pbLineMode.Size = new Size(16, 16);
		this.pbLineMode.TabIndex = 106;
		this.pbLineMode.TabStop = false;
		// 
		// groupBox1
		// 
		this.groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
		this.groupBox1.Controls.Add(this.panel2);
		this.groupBox1.Location = new Point(598, 3);
		this.groupBox1.Name = "groupBox1";
		this.groupBox1.Size = new Size(200, 497);
		this.groupBox1.TabIndex = 108;
		this.groupBox1.TabStop = false;
		this.groupBox1.Text = "Advanced";
		// 
		// panel3
		// 
		this.panel3.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		this.panel3.BorderStyle = BorderStyle.Fixed3D;
		this.panel3.Controls.Add(this.codePreviewEditor1);
		this.panel3.Controls.Add(this.groupBox1);
		this.panel3.Location = new Point(5, 40);
		this.panel3.Name = "panel3";
		this.panel3.Size = new Size(805, 507);
		this.panel3.TabIndex = 109;
		// 
		// codePreviewEditor1
		// 
		this.codePreviewEditor1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		this.codePreviewEditor1.AutoScroll = true;
		this.codePreviewEditor1.BackColor = SystemColors.Window;
		this.codePreviewEditor1.CaretBounds = new Rectangle(0, 0, 0, 0);
		this.codePreviewEditor1.DrawWhitespace = false;
		this.codePreviewEditor1.EnableFolding = false;
		this.codePreviewEditor1.Font = new Font("Courier New", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
		this.codePreviewEditor1.HighlightCurrentLine = false;
		this.codePreviewEditor1.HighlightMatches = false;
		this.codePreviewEditor1.InsertMode = true;
		this.codePreviewEditor1.KeepIndent = true;
		this.codePreviewEditor1.LeftMarginVisible = true;
		this.codePreviewEditor1.LineSpacing = 0;
		this.codePreviewEditor1.Location = new Point(2, 0);
		this.codePreviewEditor1.LookAndFeel = editorLookAndFeel1;
		this.codePreviewEditor1.Margin = new Padding(5, 4, 5, 4);
		this.codePreviewEditor1.Name = "codePreviewEditor1";
		this.codePreviewEditor1.OverwriteMode = false;
		this.codePreviewEditor1.ReadOnly = false;
		this.codePreviewEditor1.ShowLineNumbers = false;
		this.codePreviewEditor1.Size = new Size(594, 499);
		this.codePreviewEditor1.SmartTagsEnabled = false;
		this.codePreviewEditor1.TabIndex = 104;
		this.codePreviewEditor1.TrackChanges = false;
		this.codePreviewEditor1.WordWrap = true;
		this.codePreviewEditor1.KeyHandled += new CodePreviewEditor.KeyDownHandler(this.OnEditorWithContentShortcutKeyPressed);
		// 
		// panel4
		// 
		this.panel4.AutoSize = true;
		this.panel4.Controls.Add(this.cbCommitMode);
		this.panel4.Controls.Add(this.label3);
		this.panel4.Dock = DockStyle.Bottom;
		this.panel4.Location = new Point(0, 457);
		this.panel4.Name = "panel4";
		this.panel4.Size = new Size(194, 21);
		this.panel4.TabIndex = 6;
		// 
		// label3
		// 
		this.label3.Dock = DockStyle.Left;
		this.label3.Location = new Point(0, 0);
		this.label3.Margin = new Padding(3);
		this.label3.Name = "label3";
		this.label3.Size = new Size(71, 21);
		this.label3.TabIndex = 5;
		this.label3.Text = "Commit with:";
		this.label3.TextAlign = ContentAlignment.MiddleLeft;
		// 
		// cbCommitMode
		// 
		this.cbCommitMode.Dock = DockStyle.Top;
		this.cbCommitMode.DropDownStyle = ComboBoxStyle.DropDownList;
		this.cbCommitMode.FormattingEnabled = true;
		this.cbCommitMode.Items.AddRange(new object[] {
		"Enter",
		"Ctrl-Enter"});
		this.cbCommitMode.Location = new Point(71, 0);
		this.cbCommitMode.Name = "cbCommitMode";
		this.cbCommitMode.Size = new Size(123, 21);
		this.cbCommitMode.TabIndex = 6;
		// 
		// CreateMethodStubForm
		// 
		this.ClientSize = new Size(822, 588);
		this.Controls.Add(this.panel3);
		this.Controls.Add(this.btnRight);
		this.Controls.Add(this.btnDown);
		this.Controls.Add(this.btnLeft);
		this.Controls.Add(this.btnUp);
		this.Controls.Add(this.pictureBox1);
		this.Controls.Add(this.label4);
		this.Controls.Add(this.label1);
		this.Icon = (Icon)resources.GetObject("$this.Icon");
		this.KeyPreview = true;
		this.MinimumSize = new Size(838, 626);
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
		this.pnlImplementation.ResumeLayout(false);
		this.pnlImplementation.PerformLayout();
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
