/*
 * Shows a dialog where the user picks a constructor for each base class. For each argument row,
 * the user then decides whether it assigns an existing field, is passed to a base-class
 * constructor parameter, creates a new field or is ignored. Changing a base constructor choice
 * rebuilds every row's choices through UpdateArgumentSources, which keeps earlier selections by
 * their text where it can and otherwise matches by name. CompleteResultBuild turns the rows into a
 * SignatureTemplate and flags rows that share a target with warning icons. On accept, the naming
 * options are saved and the built template becomes Result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CppLanguageService;
using VisualGDBLanguageServices;

internal class BuildInitializerListForm : DialogBase
{
	/// <summary>
	/// Holds the chosen option index for each base class, filled by the radio handlers; entries for
	/// base classes with no options stay 0. It is only created when there is at least one base
	/// class, and the readers index it only inside loops over BaseClasses.
	/// </summary>
	public int[] chosenOptions;
	/// <summary>
	/// These three are parallel arrays with one entry per argument row, and the row index is what
	/// CompleteResultBuild writes into ParameterIndex.
	/// </summary>
	private readonly TextBox[] ArgsNames;
	private readonly ComboBox[] Combos;
	private readonly PictureBox[] WarnImages;
	private ClassSymbol CurrentSettings;
	private SourceFileSession parent;
	/// <summary>
	/// Set only by an OnAccept whose build succeeds; otherwise it stays null.
	/// </summary>
	private FunctionSignatureBuilder.SignatureTemplate xResult;

	private IContainer components;
	private GroupBox grpBaseClasses;
	private GroupBox groupBox1;
	private TableLayoutPanel tableLayoutPanel1;
	private GroupBox groupBox2;
	private CheckBox cbStripPrefix;
	private ComboBox cbFirstLetter;
	private TextBox txtPrefix;
	private Label label2;
	private Label label1;

	public BuildInitializerListForm(ClassSymbol aSettings, SourceFileSession aParent, string[] aArgsNames)
	{
		InitializeComponent();

		ImageList il = aParent.CodeEngine.ImageList;
		parent = aParent;
		CurrentSettings = aSettings;
		txtPrefix.Text = aParent.ServiceObject.Settings.Refactoring.FieldPrefix;
		cbFirstLetter.SelectedIndex = (int)aParent.ServiceObject.Settings.Refactoring.FieldCase;
		cbStripPrefix.Checked = aParent.ServiceObject.Settings.Refactoring.StripPrefixes;

		SuspendLayout();

		// Counts base classes that got at least one radio button; if none did, the group box is
		// hidden.
		int panels = 0;
		if (aSettings.BaseClasses != null && aSettings.BaseClasses.Length > 0)
		{
			// The icon size is 16 px scaled by the display scale, so the option indent (two icon
			// widths) and the header height follow DPI.
			Size picturesize = new Size((int)(16.0f * CompletionFormBase.QueryScale().Width), (int)(16.0f * CompletionFormBase.QueryScale().Height));
			grpBaseClasses.Visible = true;
			chosenOptions = new int[aSettings.BaseClasses.Length];

			// Classes and options are added in reverse because WinForms docks the last-added Top
			// control first, which puts it at the top; this keeps the displayed order equal to the
			// array order. The options panel is added before its header panel so the header shows
			// above it.
			for (int i = aSettings.BaseClasses.Length - 1; i >= 0; i--)
			{
				ClassSymbol.ParameterGroup bc = aSettings.BaseClasses[i];
				if (bc.Options == null)
					continue;
				if (bc.Options.Length == 0)
					continue;

				// The default option is the one with the fewest parameters, and because options
				// are visited from the last one, a tie keeps the higher index. For example, with
				// parameter counts [2, 0, 0], option 2 is checked first and options 1 and 0 do not
				// replace it.
				int bestLength = int.MaxValue;

				Label classNameLabel = new Label { Text = bc.Name, Dock = DockStyle.Fill };
				Panel clsPanel = new Panel
				                 	{
				                 		Dock = DockStyle.Top,
				                 		AutoSize = true,
				                 		Padding = new Padding(picturesize.Width * 2, 0, 0, 0),
				                 		AutoSizeMode = AutoSizeMode.GrowAndShrink
				                 	};

				for (int h = bc.Options.Length - 1; h >= 0; h--)
				{
					// Doubling the ampersand makes WinForms show it literally instead of as a
					// mnemonic marker.
					RadioOption rbb = new RadioOption { Text = bc.Options[h].Text.Replace("&", "&&"), Dock =DockStyle.Top };
					rbb.SetGlyph(il.Images[72]);
					rbb.Height = classNameLabel.Height;
					int localc = i;	//Those variables need to be copied to local variables because C# semantics force all lambdas to use the most recent value of used iteration variables while Java copied them immediately
					int localh = h;
					// This handler is registered before the refresh handler, so chosenOptions
					// already holds the new index when UpdateArgumentSources reads it.
					rbb.CheckedChanged += (object a2, EventArgs a3) => { try { if (((RadioButton) a2).Checked) chosenOptions[localc] = localh; } catch { } }; 
					rbb.CheckedChanged += (object a2, EventArgs a3) => this.UpdateArgumentSources(a2, a3);
					clsPanel.Controls.Add(rbb);

					int len = bc.Options[h].Parameters == null ? 0 : bc.Options[h].Parameters.Length;
					if (len < bestLength)
					{
						// Checking here fires both handlers during construction;
						// UpdateArgumentSources then stops before touching the combos because
						// Combos is still null.
						rbb.Checked = true;
						bestLength = len;
					}
				}
				panels++;

				grpBaseClasses.Controls.Add(clsPanel);

				clsPanel = new Panel
				           	{
				           		Dock = DockStyle.Top,
				           		Padding = new Padding(),
				           		Height = picturesize.Height
				           	};
				clsPanel.Controls.Add(classNameLabel);
				clsPanel.Controls.Add(new PictureBox() { Size = picturesize, Text = bc.Name, Dock = DockStyle.Left, Image = il.Images[0] });
				grpBaseClasses.Controls.Add(clsPanel);
			}
		}

		if (panels == 0)
			grpBaseClasses.Visible = false;

		ArgsNames = new TextBox[aSettings.Arguments.Length];
		Combos = new ComboBox[aSettings.Arguments.Length];
		WarnImages = new PictureBox[aSettings.Arguments.Length];
		for (int i = 0; i < aSettings.Arguments.Length; i++)
		{
			// The designer defines only one row style, so extra rows copy its height.
			if (tableLayoutPanel1.RowStyles.Count <= i)
				tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, tableLayoutPanel1.RowStyles[0].Height));

			tableLayoutPanel1.Controls.Add(new PictureBox() { Image = il.Images[138] }, 0, i);
			// aArgsNames needs at least as many entries as aSettings.Arguments, or this indexing
			// throws.
			tableLayoutPanel1.Controls.Add(ArgsNames[i] = new TextBox { Dock = DockStyle.Fill, Text = aArgsNames[i] }, 1, i);
			tableLayoutPanel1.Controls.Add(WarnImages[i] = new PictureBox() { Image = Resources.green_right_long_16 }, 2, i);
			ComboBox cb = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
			cb.SelectedIndexChanged += (aa, ba) =>
			{
				try
				{
					// Re-runs the mapping check so the warning icons follow every selection
					// change.
					FieldMappingChanged(null, null);
				}
				catch
				{
				}
			};
			tableLayoutPanel1.Controls.Add(Combos[i] = cb, 3, i);
		}

		// Fills every combo once now that Combos exists, which the calls triggered by the radio
		// buttons above could not do.
		UpdateArgumentSources();

		ResumeLayout();
		tableLayoutPanel1.Focus();

		MinimumSize = Size;
	}

	/// <summary>
	/// Rebuilds the target list with fields first as ParameterItem, then the parameters of each
	/// base class's chosen constructor as RouteItem. List position j therefore equals combo index
	/// j, until the two fixed entries are appended.
	/// </summary>
	private void UpdateArgumentSources()
	{
		List<object> objects = new List<object>();
		if (CurrentSettings.Fields != null)
		{
			for (int i = 0; i < CurrentSettings.Fields.Length; i++)
				objects.Add(new ParameterItem(CurrentSettings.Fields[i], i));
		}

		if (CurrentSettings.BaseClasses != null)
		{
			for (int i = 0; i < CurrentSettings.BaseClasses.Length; i++)
			{
				int index = chosenOptions[i];
				if (index < 0 || CurrentSettings.BaseClasses[i].Options == null || index >= CurrentSettings.BaseClasses[i].Options.Length)
					continue;

				ClassSymbol.ParameterGroup.ParameterOption ctor = CurrentSettings.BaseClasses[i].Options[index];
				if (ctor.Parameters != null)
				{
					for (int j = 0; j < ctor.Parameters.Length; j++)
						objects.Add(new RouteItem(CurrentSettings.BaseClasses[i].Name, ctor.Parameters[j], i, j));
				}
			}
		}

		//Preserve combo box values if still available after this change
		if (Combos == null)
			return;

		// This array is shared across rows so name matching never sends two rows to the same
		// target. Selections kept by their text are not recorded here, so a name match can still
		// coincide with one, and CompleteResultBuild then marks both rows.
		bool[] assigned = new bool[objects.Count];
		for (int i = 0; i < Combos.Length; i++)
		{
			// The previous choice is remembered by its display text because the items are
			// recreated. RouteItem text includes the base class name, so same-named parameters of
			// different bases stay distinct.
			string selectedValue = Combos[i].SelectedItem?.ToString();
			bool wasIgnored = Combos[i].SelectedItem is IgnoreItem;
			bool foundOption = wasIgnored;

			Combos[i].Items.Clear();
			foreach (object o in objects)
			{
				Combos[i].Items.Add(o);
				if (o.ToString() == selectedValue && !(o is CreateNewFieldItem))
				{
					Combos[i].SelectedIndex = Combos[i].Items.Count - 1;
					foundOption = true;
				}
			}

			if (!foundOption)
			{
				// As a fallback, the row takes the first unassigned field or base parameter whose
				// name equals the row's argument name under IdentifierUtil.NamesEqual.
				for (int j = 0; j < objects.Count; j++)
				{
					ClassSymbol.ParameterInfo f;
					if(objects[j] is ParameterItem)
						f = (objects[j] as ParameterItem).parameter;
					else if(objects[j] is RouteItem)
						f = (objects[j] as RouteItem).target;
					else
						continue;

					if (!assigned[j] && IdentifierUtil.NamesEqual(f.Name, ArgsNames[i].Text))
					{
						Combos[i].SelectedIndex = j;
						assigned[j] = true;
						foundOption = true;
						break;
					}
				}
			}

			// The two fixed entries always come last: a row with no match defaults to creating a
			// new field, and a row that was ignored stays ignored.
			Combos[i].Items.Add(new CreateNewFieldItem());
			if (!foundOption)
				Combos[i].SelectedIndex = Combos[i].Items.Count - 1;
			Combos[i].Items.Add(new IgnoreItem());
			if (wasIgnored)
				Combos[i].SelectedIndex = Combos[i].Items.Count - 1;
		}

		//Call CompleteResultBuild to update warning icons
		try
		{
			// Rows mapped to the same target get warning icons here, and the conflict exception is
			// discarded outside of accept.
			CompleteResultBuild(false);
		}
		catch
		{
		}
	}

	public FunctionSignatureBuilder.SignatureTemplate Result => xResult;

	/// <summary>
	/// Settings are saved before the template is built, so the naming choices persist even if the
	/// build fails. On a build error the exception is reported, DialogResult is reset to None and
	/// base.OnAccept is skipped, so the dialog is not accepted.
	/// </summary>
	protected override void OnAccept(object sender, EventArgs e)
	{
		parent.ServiceObject.Settings.Refactoring.FieldPrefix = txtPrefix.Text;
		parent.ServiceObject.Settings.Refactoring.FieldCase = (CppLanguageServiceSettings.IdentifierCase)cbFirstLetter.SelectedIndex;
		parent.ServiceObject.Settings.Refactoring.StripPrefixes = cbStripPrefix.Checked;
		parent.ServiceObject.Settings.Save();

		try
		{
			xResult = CompleteResultBuild(true);
		}
		catch (Exception ex)
		{
			CppLanguageServiceObject.ReportException(ex, false);
			DialogResult = DialogResult.None;
			return;
		}

		base.OnAccept(sender, e);
	}

	/// <summary>
	/// Builds a new field name from an argument name using the prefix, case and strip options
	/// currently shown in the dialog, not the saved settings.
	/// </summary>
	private string getOutputArgName(string baseName)
	{
		return IdentifierUtil.ApplyIdentifierCase(baseName, txtPrefix.Text, (CppLanguageServiceSettings.IdentifierCase)cbFirstLetter.SelectedIndex, cbStripPrefix.Checked);
	}

	/// <summary>
	/// Field and route selections are keyed by SlotKey, with optionIndex -1 for fields and the
	/// base-class index for routes. A second row claiming the same key marks both rows with
	/// warnings, and the last conflict found is thrown after every row's icon is set.
	/// </summary>
	private FunctionSignatureBuilder.SignatureTemplate CompleteResultBuild(bool throwException)
	{
		if (Combos == null)
			return null;

		//Keep track of assigned items to be able to detect conflicts
		Dictionary<SlotKey, int> assignment = new Dictionary<SlotKey, int>();

		Exception exception = null;
		string[] argNames = CollectionHelpers.Map(ArgsNames, x => x.Text);
		List<FunctionSignatureBuilder.SignatureTemplate.ArgumentReference> newFields = new List<FunctionSignatureBuilder.SignatureTemplate.ArgumentReference>();
		List<KeyValuePair<int, FunctionSignatureBuilder.SignatureTemplate.ArgumentReference>> overrideFields = new List<KeyValuePair<int, FunctionSignatureBuilder.SignatureTemplate.ArgumentReference>>();

		for (int i = 0; i < Combos.Length; i++)
		{
			object item = Combos[i].SelectedItem;

			SlotKey ctorObject;
			if (item is ParameterItem)
			{
				ctorObject = new SlotKey { optionIndex = -1, parameterIndex = (item as ParameterItem).index };
				// The field index is stored as the key so the output can be ordered by field
				// position rather than by row.
				overrideFields.Add(new KeyValuePair<int, FunctionSignatureBuilder.SignatureTemplate.ArgumentReference>((item as ParameterItem).index, new FunctionSignatureBuilder.SignatureTemplate.ArgumentReference { Name = (item as ParameterItem).ParameterName, ParameterIndex = i }));
			}
			else if (item is RouteItem)
				ctorObject = new SlotKey { optionIndex = (item as RouteItem).choiceIndex, parameterIndex = (item as RouteItem).slotIndex };
			else if (item is CreateNewFieldItem)
			{
				// A new field is named from the row's current argument text and keeps the row
				// index.
				newFields.Add(new FunctionSignatureBuilder.SignatureTemplate.ArgumentReference { Name = getOutputArgName(argNames[i]), ParameterIndex = i });
				continue;
			}
			else if (item is IgnoreItem)
				continue;
			else
				continue;

			int prevValue;
			if (assignment.TryGetValue(ctorObject, out prevValue))
			{
				WarnImages[prevValue].Image = Resources.warn16;
				WarnImages[i].Image = Resources.warn16;
				exception = new Exception($"{ArgsNames[prevValue].Text} and {ArgsNames[i].Text} cannot be both mapped to {item.ToString()}");
			}
			else
			{
				assignment[ctorObject] = i;
				WarnImages[i].Image = Resources.green_right_long_16;
			}
		}

		if (exception != null)
		    throw exception;

		//Sort based on constructor indexes and the transform into non-nested lists
		overrideFields.Sort((a, b) => a.Key.CompareTo(b.Key));
		// Each base class with a valid chosen option gets one initializer, and each constructor
		// parameter looks up the row routed to it, or -1 when no row is. For example, if row 2 is
		// routed to parameter 1 of base 0, that argument gets ParameterIndex 2.
		List<FunctionSignatureBuilder.SignatureTemplate.MemberInitializer> thisFieldsByCtor = new List<FunctionSignatureBuilder.SignatureTemplate.MemberInitializer>();
		if (CurrentSettings.BaseClasses != null)
		{
			for (int i = 0; i < CurrentSettings.BaseClasses.Length; i++)
			{
				int ctorIdx = chosenOptions[i];
				if (ctorIdx < 0 || CurrentSettings.BaseClasses[i].Options == null || ctorIdx >= CurrentSettings.BaseClasses[i].Options.Length)
					continue;

				ClassSymbol.ParameterGroup.ParameterOption cas = CurrentSettings.BaseClasses[i].Options[ctorIdx];
				// A null parameter list is replaced in place by an empty array, so the option
				// keeps zero parameters afterwards.
				if(cas.Parameters == null)
					cas.Parameters = new ClassSymbol.ParameterInfo[0];

				FunctionSignatureBuilder.SignatureTemplate.MemberInitializer newCtor = new FunctionSignatureBuilder.SignatureTemplate.MemberInitializer { MemberName = CurrentSettings.BaseClasses[i].Name, Arguments = new FunctionSignatureBuilder.SignatureTemplate.ArgumentReference[cas.Parameters.Length] };
				for (int j = 0; j < cas.Parameters.Length; j++)
				{
					SlotKey searchTarget = new SlotKey { optionIndex = i, parameterIndex = j };
					int dstArg;
					if (!assignment.TryGetValue(searchTarget, out dstArg))
						dstArg = -1;
					newCtor.Arguments[j] = new FunctionSignatureBuilder.SignatureTemplate.ArgumentReference { Name = cas.Parameters[j].Name, ParameterIndex = dstArg };
				}

				thisFieldsByCtor.Add(newCtor);
			}
		}

		// Field assignments, sorted by field index, become BaseInitializers and new fields become
		// LeadingArguments; ParameterExpressions holds the row names in row order.
		return new FunctionSignatureBuilder.SignatureTemplate { ParameterExpressions = argNames, BaseInitializers = CollectionHelpers.Map(overrideFields.ToArray(), a => a.Value), LeadingArguments = newFields.ToArray(), MemberInitializers = thisFieldsByCtor.ToArray() };
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
			components.Dispose();
		base.Dispose(disposing);
	}

	/// <summary>
	/// The item order of cbFirstLetter must match CppLanguageServiceSettings.IdentifierCase,
	/// because the selected index is cast directly to and from that enum. The SetChildIndex calls
	/// order the three groups so that, docked Top, they show base classes first, then arguments,
	/// then naming options.
	/// </summary>
	private void InitializeComponent()
	{
		grpBaseClasses = new GroupBox();
		groupBox1 = new GroupBox();
		tableLayoutPanel1 = new TableLayoutPanel();
		groupBox2 = new GroupBox();
		cbStripPrefix = new CheckBox();
		cbFirstLetter = new ComboBox();
		txtPrefix = new TextBox();
		label2 = new Label();
		label1 = new Label();
		groupBox1.SuspendLayout();
		groupBox2.SuspendLayout();
		SuspendLayout();

		grpBaseClasses.AutoSize = true;
		grpBaseClasses.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		grpBaseClasses.Dock = DockStyle.Top;
		grpBaseClasses.Location = new Point(0, 0);
		grpBaseClasses.Name = "grpBaseClasses";
		grpBaseClasses.Padding = new Padding(15, 3, 3, 3);
		grpBaseClasses.Size = new Size(560, 5);
		grpBaseClasses.TabIndex = 101;
		grpBaseClasses.TabStop = false;
		grpBaseClasses.Text = "Inherited constructors";

		groupBox1.AutoSize = true;
		groupBox1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		groupBox1.Controls.Add(tableLayoutPanel1);
		groupBox1.Dock = DockStyle.Top;
		groupBox1.Location = new Point(0, 5);
		groupBox1.Name = "groupBox1";
		groupBox1.Padding = new Padding(15, 3, 3, 10);
		groupBox1.Size = new Size(560, 57);
		groupBox1.TabIndex = 102;
		groupBox1.TabStop = false;
		groupBox1.Text = "Rename and route arguments";

		tableLayoutPanel1.AutoSize = true;
		tableLayoutPanel1.ColumnCount = 4;
		tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 22F));
		tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
		tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 22F));
		tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
		tableLayoutPanel1.Dock = DockStyle.Top;
		tableLayoutPanel1.Font = new Font("Courier New", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
		tableLayoutPanel1.Location = new Point(15, 16);
		tableLayoutPanel1.Name = "tableLayoutPanel1";
		tableLayoutPanel1.Padding = new Padding(0, 0, 0, 5);
		tableLayoutPanel1.RowCount = 1;
		tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
		tableLayoutPanel1.Size = new Size(542, 31);
		tableLayoutPanel1.TabIndex = 0;

		groupBox2.Controls.Add(cbStripPrefix);
		groupBox2.Controls.Add(cbFirstLetter);
		groupBox2.Controls.Add(txtPrefix);
		groupBox2.Controls.Add(label2);
		groupBox2.Controls.Add(label1);
		groupBox2.Dock = DockStyle.Top;
		groupBox2.Location = new Point(0, 62);
		groupBox2.Name = "groupBox2";
		groupBox2.Size = new Size(560, 72);
		groupBox2.TabIndex = 103;
		groupBox2.TabStop = false;
		groupBox2.Text = "New field syntax";

		cbStripPrefix.AutoSize = true;
		cbStripPrefix.Location = new Point(15, 46);
		cbStripPrefix.Name = "cbStripPrefix";
		cbStripPrefix.Size = new Size(281, 17);
		cbStripPrefix.TabIndex = 105;
		cbStripPrefix.Text = "Remove _ and other prefixes before adding new prefix";
		cbStripPrefix.UseVisualStyleBackColor = true;

		cbFirstLetter.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		cbFirstLetter.DropDownStyle = ComboBoxStyle.DropDownList;
		cbFirstLetter.FormattingEnabled = true;
		cbFirstLetter.Items.AddRange(new object[] { "Do not change", "Convert to uppercase", "Convert to lowercase" });
		cbFirstLetter.Location = new Point(425, 20);
		cbFirstLetter.Name = "cbFirstLetter";
		cbFirstLetter.Size = new Size(129, 21);
		cbFirstLetter.TabIndex = 104;

		txtPrefix.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		txtPrefix.Location = new Point(78, 20);
		txtPrefix.Name = "txtPrefix";
		txtPrefix.Size = new Size(280, 20);
		txtPrefix.TabIndex = 1;

		label2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		label2.AutoSize = true;
		label2.Location = new Point(364, 23);
		label2.Name = "label2";
		label2.Size = new Size(55, 13);
		label2.TabIndex = 0;
		label2.Text = "First letter:";

		label1.AutoSize = true;
		label1.Location = new Point(12, 23);
		label1.Name = "label1";
		label1.Size = new Size(60, 13);
		label1.TabIndex = 0;
		label1.Text = "Field prefix:";

		AutoSize = true;
		ClientSize = new Size(560, 188);
		Controls.Add(groupBox2);
		Controls.Add(groupBox1);
		Controls.Add(grpBaseClasses);
		Name = "BuildInitializerListForm";
		Text = "Build initializer list";
		Controls.SetChildIndex(grpBaseClasses, 0);
		Controls.SetChildIndex(groupBox1, 0);
		Controls.SetChildIndex(groupBox2, 0);
		groupBox1.ResumeLayout(false);
		groupBox1.PerformLayout();
		groupBox2.ResumeLayout(false);
		groupBox2.PerformLayout();
		ResumeLayout(false);
		PerformLayout();
	}

	/// <summary>
	/// Adapter that lets the radio handler trigger the parameterless rebuild.
	/// </summary>
	private void UpdateArgumentSources(object sender, EventArgs e)
	{
		UpdateArgumentSources();
	}

	/// <summary>
	/// Recomputes the warning icons after a combo change; conflicts are shown only by the icons, so
	/// the exception is discarded.
	/// </summary>
	private void FieldMappingChanged(object sender, EventArgs e)
	{
		try
		{
			CompleteResultBuild(false);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Combo entry that assigns a row to the field at position index in CurrentSettings.Fields.
	/// </summary>
	private class ParameterItem
	{
		public readonly ClassSymbol.ParameterInfo parameter;
		public string ParameterName => parameter.Name;

		public ParameterItem(ClassSymbol.ParameterInfo aField, int aDstCtor)
		{
			parameter = aField;
			index = aDstCtor;
		}

		public readonly int index;

		public override string ToString()
		{
			return "Assign " + ParameterName;
		}
	}
	/// <summary>
	/// Combo entry that passes a row to parameter slotIndex of the chosen constructor of base class
	/// choiceIndex.
	/// </summary>
	private class RouteItem
	{
		public readonly ClassSymbol.ParameterInfo target;
		private readonly string BaseClass;
		public readonly string targetName;
		public readonly int choiceIndex;
		public readonly int slotIndex;

		public RouteItem(string baseClass, ClassSymbol.ParameterInfo anArg, int aSrcCtor, int aDstCtor)
		{
			BaseClass = baseClass;
			targetName = anArg.Name;
			target = anArg;
			choiceIndex = aSrcCtor;
			slotIndex = aDstCtor;
		}

		public override string ToString()
		{
			return "Pass to " + BaseClass + "." + targetName;
		}
	}

	/// <summary>
	/// The fixed combo entries carry no data and are recognised by their type.
	/// </summary>
	private class CreateNewFieldItem
	{
		public override string ToString()
		{
			return "(create new field)";
		}
	}

	private class IgnoreItem
	{
		public override string ToString()
		{
			return "(ignore)";
		}
	}

	/// <summary>
	/// Dictionary key for a mapping target; default struct equality compares both fields, so two
	/// rows with the same pair are seen as a conflict.
	/// </summary>
	private struct SlotKey
	{
		public int optionIndex;
		public int parameterIndex;
	}
}
