/*
 * Provides a dialog for routing each constructor argument to one destination: an existing field, a
 * parameter of a chosen base-class constructor overload, a new field, or nothing. It builds a
 * SignatureInfo from those choices. The constructor loads the refactoring settings, adds one group
 * of radio buttons per inherited class, and adds one row per argument with a name box, a status
 * icon and a destination combo. SelectedOverloads is shared state: the radio handlers write it,
 * and both RebuildMapperContents and CollectResult read it. Changing an overload refills every
 * combo. Changing a combo revalidates the mapping. OnAccept saves the settings, then keeps the
 * dialog open if CollectResult reports a conflict.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using CppLanguageService;
using System.Collections.Generic;
using SignatureInfo = SignatureFormatter2.SignatureInfo;

internal partial class InitializerListDialog : DialogBase
{
	/// <summary>
	/// Holds one overload index per inherited class. It stays null when there are no inherited
	/// classes, and a class with no constructors keeps its entry at 0.
	/// </summary>
	public int[] SelectedOverloads;

	/// <summary>
	/// These three arrays are parallel, indexed by argument row, and have the same length as
	/// renameInfo.ctorArguments.
	/// </summary>
	TextBox[] ctorArgumentNames;
	ComboBox[] mapper;
	PictureBox[] warningIcons;

	ConstructedClassInfo renameInfo;
	SourceFileSession doc;

	GroupBox grpBaseClasses;
	GroupBox grpCtorArguments;
	TableLayoutPanel ctorLayout;

	GroupBox groupBox2;
	CheckBox cbStripPrefix;
	ComboBox cbFirstLetter;
	TextBox txtPrefix;
	Label label2;
	Label label1;

	public InitializerListDialog(ConstructedClassInfo renameInfo, SourceFileSession doc, string[] argumentNames)
	{
		InitializeComponent();

		var imageList = doc.ParserBackend.images;

		this.doc = doc;
		this.renameInfo = renameInfo;
		this.txtPrefix.Text = doc.Host.Settings.Refactoring.FieldPrefix;
		// The enum value is used directly as the combo index, so its values must follow the order
		// of the three designer items.
		this.cbFirstLetter.SelectedIndex = (int) doc.Host.Settings.Refactoring.FieldCase;
		this.cbStripPrefix.Checked = doc.Host.Settings.Refactoring.StripPrefixes;

		this.SuspendLayout();

		int reallyVisibleGroups = 0;
		if (renameInfo.inheritedCtors != null && renameInfo.inheritedCtors.Length > 0)
		{
			Size pictureSize = new Size((int) (DisplayHelper.GetScaleFactor().Width * 16), (int) (DisplayHelper.GetScaleFactor().Height * 16));

			this.grpBaseClasses.Visible = true;
			SelectedOverloads = new int[renameInfo.inheritedCtors.Length];
			// Top-docked controls added later sit above earlier ones. Walking backwards therefore
			// puts the first class and first overload at the top, and each header panel, added
			// after its radio panel, sits above it.
			for (int id = renameInfo.inheritedCtors.Length - 1; id >= 0; id--)
			{
				var cls = renameInfo.inheritedCtors[id];
				if (cls.ctors == null || cls.ctors.Length == 0)
					continue;

				// Preselects the overload with the fewest arguments. Because the loop runs
				// backwards and uses a strict "<", ties go to the highest index: for argument
				// counts 2, 0, 0, index 2 is checked.
				int shortest = int.MaxValue;

				Label lbl = new Label() {Text = cls.name, Dock = DockStyle.Fill};

				Panel panel = new Panel()
				{
					Dock = DockStyle.Top, AutoSize = true,
					Padding = new Padding(pictureSize.Width * 2, 0, 0, 0),
					AutoSizeMode = AutoSizeMode.GrowAndShrink
				};
				for (int ic = cls.ctors.Length - 1; ic >= 0; ic--)
				{
					// Ampersands in the signature text are doubled so WinForms shows them
					// literally instead of as mnemonic markers.
					ImageRadioButton radioBtn = new ImageRadioButton() {Text = cls.ctors[ic].name.Replace("&", "&&"), Dock = DockStyle.Top};
					radioBtn.SetImage(imageList.Images[72]);
					
					radioBtn.Height = lbl.Height;

					// Handlers run in subscription order, so SelectedOverloads is updated before
					// Radio_CheckedChanged rebuilds the combos.
					radioBtn.CheckedChanged += new RouteSelectionHandler(id, ic, this).HandleChecked;

					radioBtn.CheckedChanged += Radio_CheckedChanged;

					panel.Controls.Add(radioBtn);

					int strLen = cls.ctors[ic].arguments == null ? 0 : cls.ctors[ic].arguments.Length;
					if (strLen < shortest)
					{
						radioBtn.Checked = true;
						shortest = strLen;
					}
				}
				reallyVisibleGroups++;
				grpBaseClasses.Controls.Add(panel);

				panel = new Panel()
				{
					Dock = DockStyle.Top, Padding = new Padding(),
					Height = pictureSize.Height,
				};

				panel.Controls.Add(lbl);
				panel.Controls.Add(new PictureBox() {Size = pictureSize, Text = cls.name, Dock = DockStyle.Left, Image = imageList.Images[0]});
				grpBaseClasses.Controls.Add(panel);
			}
		}
		// The group is hidden when no inherited class has any constructor to choose.
		if (reallyVisibleGroups == 0)
			this.grpBaseClasses.Visible = false;

		// now go over the ctors and the possible fields

		this.ctorArgumentNames = new TextBox[renameInfo.ctorArguments.Length];
		this.mapper = new ComboBox[renameInfo.ctorArguments.Length];
		this.warningIcons = new PictureBox[renameInfo.ctorArguments.Length];

		for (int ic = 0; ic < renameInfo.ctorArguments.Length; ic++)
		{
			// The designer defines one row style, and each extra row reuses its height.
			if (ctorLayout.RowStyles.Count <= ic)
			{
				ctorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, ctorLayout.RowStyles[0].Height));
			}

			ctorLayout.Controls.Add(new PictureBox() { Image = imageList.Images[138] }, 0, ic);
			// argumentNames must have at least as many entries as renameInfo.ctorArguments.
			ctorLayout.Controls.Add(this.ctorArgumentNames[ic] = new TextBox() { Dock = DockStyle.Fill, Text = argumentNames[ic] }, 1, ic);
			// The green arrow means "no conflict". CollectResult swaps it for a warning icon when
			// two rows target the same slot.
			ctorLayout.Controls.Add(warningIcons[ic] = new PictureBox() { Image = CppLanguageService.Properties.Resources.green_right_long_16 }, 2, ic);
			ctorLayout.Controls.Add(mapper[ic] = new ComboBox() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList }, 3, ic);

			mapper[ic].SelectedIndexChanged += this.Mapper_SelectedIndexChanged;
		}

		// The combos are still empty here, so each row gets either a name match or "(create new
		// field)".
		RebuildMapperContents();

		this.ResumeLayout();
		this.ctorLayout.Focus();
		this.MinimumSize = this.Size;
	}

	/// <summary>
	/// Each radio button has its own handler instance that remembers its class and overload index.
	/// Unchecking events are ignored.
	/// </summary>
	class RouteSelectionHandler
	{
		int group;
		int index;
		InitializerListDialog dialog;

		public RouteSelectionHandler(int group, int index, InitializerListDialog dialog)
		{
			this.group = group;
			this.index = index;
			this.dialog = dialog;
		}

		internal void HandleChecked(object sender, EventArgs e)
		{
			try
			{
				if ((sender as RadioButton).Checked)
					dialog.SelectedOverloads[group] = index;
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// A candidate that assigns the argument to workingFields[parameterIndex].
	/// </summary>
	class AssignItem
	{
		public readonly ConstructedClassInfo.Parameter parameter;
		public readonly int parameterIndex;

		public string ParameterName { get { return parameter.name; } }

		public AssignItem(ConstructedClassInfo.Parameter parameter, int n)
		{
			this.parameter = parameter;
			this.parameterIndex = n;
		}

		public override string ToString()
		{
			return "Assign " + parameter.name;
		}
	}

	/// <summary>
	/// A candidate that forwards the argument to parameter ArgumentIndex of the selected overload
	/// of inherited class GroupIndex.
	/// </summary>
	class PassItem
	{
		string fullClassName;
		public readonly string TargetName;
		public readonly ConstructedClassInfo.Parameter Target;

		public readonly int GroupIndex;
		public readonly int ArgumentIndex;

		public PassItem(string fullClassName, ConstructedClassInfo.Parameter field, int n, int m)
		{
			this.fullClassName = fullClassName;
			this.TargetName = field.name;
			this.Target = field;
			this.GroupIndex = n;
			this.ArgumentIndex = m;
		}

		public override string ToString()
		{
			return "Pass to " + fullClassName + "." + this.TargetName;
		}
	}

	/// <summary>
	/// Sentinel items. Their ToString text is what the combo displays and what a rebuild matches
	/// against.
	/// </summary>
	class IgnoreItem
	{
		public override string ToString()
		{
			return "(ignore)";
		}
	}

	class CreateNewFieldItem
	{
		public override string ToString()
		{
			return "(create new field)";
		}
	}

	/// <summary>
	/// Identifies a destination slot. Group is -1 for the class's own fields and otherwise an
	/// inherited class index. Index is the field or parameter position. Default struct equality
	/// lets it serve as a dictionary key.
	/// </summary>
	struct RouteKey
	{
		public int Group;
		public int Index;
	}

	/// <summary>
	/// Refills every combo from the current fields and the parameters of the selected overloads,
	/// then revalidates with the exception swallowed, so only the icons signal a conflict.
	/// </summary>
	private void RebuildMapperContents()
	{
		// find all fields that are good candidates for assigning input arguments

		List<object> allCandidates = new List<object>();
		if (renameInfo.workingFields != null)
		{
			for (int i = 0; i < renameInfo.workingFields.Length; i++)
			{
				allCandidates.Add(new AssignItem(renameInfo.workingFields[i], i));
			}
		}

		if (renameInfo.inheritedCtors != null)
		{
			for (int i = 0; i < renameInfo.inheritedCtors.Length; i++)
			{
				int selectedCtor = SelectedOverloads[i];
				if (selectedCtor >= 0 && renameInfo.inheritedCtors[i].ctors != null && selectedCtor < renameInfo.inheritedCtors[i].ctors.Length)
				{
					var ctor = renameInfo.inheritedCtors[i].ctors[selectedCtor];
					if (ctor.arguments != null)
					{
						for (int j = 0; j < ctor.arguments.Length; j++)
						{
							// slot j of ctor to match fields from class i

							allCandidates.Add(new PassItem(renameInfo.inheritedCtors[i].name, ctor.arguments[j], i, j));
						}
					}
				}
			}
		}

		// Still null while the constructor runs, when checking the first radio buttons triggers a
		// rebuild.
		if (this.mapper == null)
			return;

		bool[] candidateUsed = new bool[allCandidates.Count];

		for (int wid = 0; wid < this.mapper.Length; wid++)
		{
			// The previous choice is remembered by its text because all items are recreated on
			// each rebuild.
			string forcedName = this.mapper[wid].SelectedItem == null ? null : this.mapper[wid].SelectedItem.ToString();
			bool wasIgnored = this.mapper[wid].SelectedItem is IgnoreItem;
			// An ignored row counts as matched, so it is not auto-assigned, and it gets "(ignore)"
			// back below.
			bool foundMatch = wasIgnored;
			this.mapper[wid].Items.Clear();

			// at first clear and list all possibilities

			foreach (object candidate in allCandidates)
			{
				this.mapper[wid].Items.Add(candidate);
				if (candidate.ToString() == forcedName && !(candidate is CreateNewFieldItem))
				{
					// force lock it in the previous position
					this.mapper[wid].SelectedIndex = this.mapper[wid].Items.Count - 1;
					foundMatch = true;
				}
			}

			// check if there is a field candidate with the good name

			if (!foundMatch)
			{
				for (int icand = 0; icand < allCandidates.Count; icand++)
				{
					ConstructedClassInfo.Parameter field;
					if (allCandidates[icand] is AssignItem)
						field = (allCandidates[icand] as AssignItem).parameter;
					else if (allCandidates[icand] is PassItem)
						field = (allCandidates[icand] as PassItem).Target;
					else
						continue;

					// candidateUsed stops two rows from auto-picking the same candidate. icand is
					// also the combo index, because the items were added in allCandidates order.
					if (!candidateUsed[icand] && IdentifierHelpers.NamesEqual(field.name, ctorArgumentNames[wid].Text))
					{
						this.mapper[wid].SelectedIndex = icand;
						candidateUsed[icand] = true;
						foundMatch = true;
						break;
					}
				}
			}

			// "(create new field)" is always second to last and "(ignore)" is always last.
			this.mapper[wid].Items.Add(new CreateNewFieldItem());
			if (!foundMatch)
				this.mapper[wid].SelectedIndex = this.mapper[wid].Items.Count - 1;

			this.mapper[wid].Items.Add(new IgnoreItem());
			if (wasIgnored)
				this.mapper[wid].SelectedIndex = this.mapper[wid].Items.Count - 1;
		}

		try
		{
			CollectResult(false);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Null until an accept succeeds.
	/// </summary>
	public SignatureInfo Result { get { return renameResult; } }

	/// <summary>
	/// The settings are saved before validation, so they persist even if the dialog stays open.
	/// </summary>
	protected override void OnAccept(object sender, EventArgs e)
	{
		// save the settings

		doc.Host.Settings.Refactoring.FieldPrefix = txtPrefix.Text;
		doc.Host.Settings.Refactoring.FieldCase = (CppLanguageServiceSettings.IdentifierCase)cbFirstLetter.SelectedIndex;
		doc.Host.Settings.Refactoring.StripPrefixes = cbStripPrefix.Checked;
		doc.Host.Settings.Save();

		// now get the result and if it fails, keep the dialog open

		try
		{
			renameResult = CollectResult(true);
		}
		catch (Exception ex)
		{
			CppLanguageEngine.ReportException(ex, false);
			this.DialogResult = DialogResult.None;
			return;
		}

		base.OnAccept(sender, e);
	}

	/// <summary>
	/// Builds a new field name from the argument using the current prefix, case and strip options.
	/// </summary>
	private string KeepStringCase(string raw)
	{
		return IdentifierHelpers.ApplyIdentifierCase(raw, txtPrefix.Text, (CppLanguageServiceSettings.IdentifierCase)cbFirstLetter.SelectedIndex, cbStripPrefix.Checked);
	}

	SignatureInfo renameResult;

	/// <summary>
	/// Handles each row by its selection. Assign adds a delegation and the key (-1, field). Pass
	/// adds the key (class, parameter). Create-new adds a forwarded argument with a generated name.
	/// Anything else is skipped.
	/// </summary>
	private SignatureInfo CollectResult(bool throwOnError)
	{
		if (mapper == null)
			return null;

		// at first - build the slot identification matrix

		Dictionary<RouteKey, int> slotToIndexX = new Dictionary<RouteKey, int>();

		Exception ex = null;
		var parameters = Enumerables.Selector(ctorArgumentNames, t => t.Text);
		var replaceFinal = new List<SignatureInfo.ArgumentReference>();
		List<KeyValuePair<int, SignatureInfo.ArgumentReference>> passMatrix = new List<KeyValuePair<int, SignatureInfo.ArgumentReference>>();

		for (int wid = 0; wid < mapper.Length; wid++)
		{
			var selection = mapper[wid].SelectedItem;
			RouteKey key;
			if (selection is AssignItem)
			{
				key.Group = -1;
				key.Index = (selection as AssignItem).parameterIndex;
				passMatrix.Add(new KeyValuePair<int, SignatureInfo.ArgumentReference>((selection as AssignItem).parameterIndex, new SignatureInfo.ArgumentReference()
				{
					Text = (selection as AssignItem).ParameterName, Index = wid,
				}));
			}
			else if (selection is PassItem)
			{
				key.Group = (selection as PassItem).GroupIndex;
				key.Index = (selection as PassItem).ArgumentIndex;
			}
			else if (selection is CreateNewFieldItem)
			{
				replaceFinal.Add(new SignatureInfo.ArgumentReference()
				{
					Text = KeepStringCase(parameters[wid]), Index = wid,
				});
				continue;
			}
			else
				continue;

			int presentIndex;
			// Example: rows "a" and "b" both pass to Base.x. Row "a" stores key (0,0) for row 0.
			// Row "b" finds it, both icons turn to warnings, and the message reads "a and b cannot
			// be both mapped to Pass to Base.x".
			if (slotToIndexX.TryGetValue(key, out presentIndex))
			{
				warningIcons[presentIndex].Image = CppLanguageService.Properties.Resources.warn16;
				warningIcons[wid].Image = CppLanguageService.Properties.Resources.warn16;
				ex = new Exception(string.Format("{0} and {1} cannot be both mapped to {2}", ctorArgumentNames[presentIndex].Text, ctorArgumentNames[wid].Text, selection.ToString()));
			}
			else
			{
				slotToIndexX[key] = wid;
				// Resetting to green clears warnings left over from an earlier conflict.
				warningIcons[wid].Image = CppLanguageService.Properties.Resources.green_right_long_16;
			}
		}

		// The error is thrown only after the loop, so every row's icon is updated first.
		if (ex != null)
			throw ex;

		// Keys are unique once duplicates have thrown, so delegations come out in field order.
		passMatrix.Sort((a, b) => a.Key.CompareTo(b.Key));

		var baseCtors = new List<SignatureInfo.MemberInitializer>();
		if (renameInfo.inheritedCtors != null)
		{
			for (int icls = 0; icls < renameInfo.inheritedCtors.Length; icls++)
			{
				// in the first phase we are passing our arguments to the base class
				int ctor = SelectedOverloads[icls];
				if (ctor >= 0 && renameInfo.inheritedCtors[icls].ctors != null && ctor < renameInfo.inheritedCtors[icls].ctors.Length)
				{
					ConstructedClassInfo.Signature.Overload bctor = renameInfo.inheritedCtors[icls].ctors[ctor];
					if (bctor.arguments == null)
						bctor.arguments = new ConstructedClassInfo.Parameter[0];

					SignatureInfo.MemberInitializer sel = new SignatureInfo.MemberInitializer()
					{
						Callee = renameInfo.inheritedCtors[icls].name,
						Arguments = new SignatureInfo.ArgumentReference[bctor.arguments.Length],
					};

					for (int iarg = 0; iarg < bctor.arguments.Length; iarg++)
					{
						RouteKey key = new RouteKey()
						{
							Group = icls, 
							Index = iarg,
						};

						int presentIndex;
						// A base-constructor parameter that no row routes to gets index -1.
						if (!slotToIndexX.TryGetValue(key, out presentIndex))
							presentIndex = -1;

						sel.Arguments[iarg] = new SignatureInfo.ArgumentReference()
						{
							Text = bctor.arguments[iarg].name,
							Index = presentIndex,
						};
					}

					baseCtors.Add(sel);
				}
			}
		}

		return new SignatureInfo()
		{
			ParameterNames = parameters,
			Delegations = passMatrix.Select(t => t.Value).ToArray(),
			ForwardedArguments = replaceFinal.ToArray(),
			Initializers = baseCtors.ToArray()
		};
	}

	private void Radio_CheckedChanged(object sender, EventArgs e)
	{
		RebuildMapperContents();
	}

	/// <summary>
	/// Revalidates on every combo change. The conflict exception is ignored here and shows only
	/// through the icons.
	/// </summary>
	private void Mapper_SelectedIndexChanged(object sender, EventArgs e)
	{
		try
		{
			CollectResult(false);
		}
		catch
		{
		}
	}
}
