using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using MeldeTia.Tools;


[DefaultEvent("FilePathChanged")]
public class FolderSelector: FileSelectorBase
{
	string[] _Items;
	ZalmeZa.Commands.RemoteHostSettings _HostSettings;

	bool _AllowBrowsing = true;
	bool _UseRemoteHost = false;
	protected string sessionKey;
	
	RemoteHostHandler _HostChanging;
	PathTextBox.PathChangedHandler _PathResolving;
	PathTextBox.PathChangedHandler _PathChanged;
	EventHandler _SelectionChanged;

	public string pathSettingsKey;

	private IContainer components;
	private TextBox _TxtFolderName;
	private Button btnBrowse;
	private FolderBrowserDialog _FolderBrowser;
	private PersistentTextComboBox _Cbitems;
	private ToolTip toolTip1;

	protected override Control InnerControl { get { return _Cbitems; } }

	/// <summary>
	/// Gets or sets the full path to the folder.
	/// </summary>
	public override string Text
	{
		get
		{
			// Reads from whichever input is shown: the text box in browsing mode, otherwise the
			// combo box. The setter writes both so switching modes keeps the value.
			return _AllowBrowsing ? _TxtFolderName.Text : _Cbitems.Text;
		}
		set
		{
			// Null becomes empty so both inner controls always hold a string.
			if (value == null)
				value = "";
			_TxtFolderName.Text = value;
			_Cbitems.Text = value;
		}
	}


	
	/// <summary>
	/// Gets or sets a value indicating whether the "Browse..." button is enabled.
	/// </summary>
	/// <value>
	///   <c>true</c> if the "Browse..." button is enabled; otherwise, <c>false</c>.
	/// </value>
	[DefaultValue(true)]
	public bool BrowseEnabled
	{
		get
		{
			return btnBrowse.Enabled;
		}
		set
		{
			btnBrowse.Enabled = value;
		}
	}

	/// <summary>
	/// Gets or sets the predefined list of items.
	/// </summary>
	/// <value>
	/// The items.
	/// </value>
	[DefaultValue(null)]
	public string[] Items
	{
		get
		{
			return _Items;
		}
		set
		{
			_Items = value;
			// Browsing mode is on only when there are no predefined items. An empty array counts
			// the same as null.
			_AllowBrowsing = value == null || value.Length == 0;
			UpdateControlVisibility();
			// A null list leaves the combo box's earlier items in place.
			if(value != null)
			{
				_Cbitems.Items.Clear();
				foreach (string v in value)
					_Cbitems.Items.Add(v);
			}
		}
	}

	/// <summary>
	/// Sets whether the path is picked from a non-editable drop-down list instead of the text box.
	/// </summary>
	[DefaultValue(false)]
	public bool DropDownOnly
	{
		set
		{
			// Setting this also disables the Browse button, and setting it back to false
			// re-enables it.
			_AllowBrowsing = !value;
			_Cbitems.DropDownStyle = value ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
			BrowseEnabled = !value;
			UpdateControlVisibility();
		}
	}

	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	[Browsable(false)]
	[DefaultValue(null)]
	public ZalmeZa.Commands.RemoteHostSettings RemoteHost
	{
		get
		{
			return _HostSettings;
		}
		set
		{
			_HostSettings = value;
		}
	}
	/// <summary>
	/// Gets or sets the root folder where the browsing starts.
	/// </summary>
	/// <value>
	/// The root folder.
	/// </value>
	[DefaultValue(Environment.SpecialFolder.MyComputer)]
	public Environment.SpecialFolder RootFolder
	{
		get
		{
			return _FolderBrowser.RootFolder;
		}
		set
		{
			_FolderBrowser.RootFolder = value;
		}
	}
	/// <summary>
	/// Gets or sets whether the browse button is shown.
	/// </summary>
	[DefaultValue(true)]
	protected bool ShowBrowse
	{
		get
		{
			return _ShowBrowse;
		}
		set
		{
			_ShowBrowse = value;
			UpdateControlVisibility();
		}
	}

	[DefaultValue(true)]
	public bool ShowNewFolderButton
	{
		get { return showNewFolder; }
		set { showNewFolder = value; }
	}

	[DefaultValue(false)]
	public bool UseRemoteHost
	{
		get
		{
			return _UseRemoteHost;
		}
		set
		{
			_UseRemoteHost = value;
		}
	}

	[DefaultValue(null)]
	[Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string SessionKey
	{
		get { return sessionKey; }
		set { sessionKey = value; }
	}

	/// <summary>The directory remote browsing starts in while the box is empty; null for the default.</summary>
	[DefaultValue(null)]
	public string RemoteDirectory { get; set; }

	public event RemoteHostHandler HostChanging
	{
		add
		{
			// Lock-free subscribe: retry until the field still holds the delegate we combined
			// from, so concurrent add or remove calls are not lost. The other events below use the
			// same pattern.
			RemoteHostHandler combined = _HostChanging;
			RemoteHostHandler initial;
			do
			{
				initial = combined;
				RemoteHostHandler newCombined = (RemoteHostHandler)Delegate.Combine(initial, value);
				combined = System.Threading.Interlocked.CompareExchange(ref this._HostChanging, newCombined, initial);
			} while (combined != initial);
		}
		remove
		{
			RemoteHostHandler combined = this._HostChanging;
			RemoteHostHandler initial;
			do
			{
				initial = combined;
				RemoteHostHandler newCombined = (RemoteHostHandler)Delegate.Remove(initial, value);
				combined = System.Threading.Interlocked.CompareExchange(ref this._HostChanging, newCombined, initial);
			} while (combined != initial);
		}
	}
	/// <summary>
	/// The event handler is called with the path currently selected in the dialog box.
	/// The handler can process the provided path (i.e. try modifying it if it does not exist).
	/// If the user cancelled the dialog box, the event handler will not be invoked.
	/// </summary>
	public event PathTextBox.PathChangedHandler PathResolving
	{
		add
		{
			PathTextBox.PathChangedHandler combined = _PathResolving;
			PathTextBox.PathChangedHandler initial;
			do
			{
				initial = combined;
				PathTextBox.PathChangedHandler newCombined = (PathTextBox.PathChangedHandler)Delegate.Combine(initial, value);
				combined = System.Threading.Interlocked.CompareExchange(ref this._PathResolving, newCombined, initial);
			} while (combined != initial);
		}
		remove
		{
			PathTextBox.PathChangedHandler combined = this._PathResolving;
			PathTextBox.PathChangedHandler initial;
			do
			{
				initial = combined;
				PathTextBox.PathChangedHandler newCombined = (PathTextBox.PathChangedHandler)Delegate.Remove(initial, value);
				combined = System.Threading.Interlocked.CompareExchange(ref this._PathResolving, newCombined, initial);
			} while (combined != initial);
		}
	}
	/// <summary>
	/// The event handler is called with the current path before the dialog box is shown.
	/// The handler may modify the path that the dialog box starts from.
	/// </summary>
	public event PathTextBox.PathChangedHandler PathChanged
	{
		add
		{
			PathTextBox.PathChangedHandler combined = _PathChanged;
			PathTextBox.PathChangedHandler initial;
			do
			{
				initial = combined;
				PathTextBox.PathChangedHandler newCombined = (PathTextBox.PathChangedHandler)Delegate.Combine(initial, value);
				combined = System.Threading.Interlocked.CompareExchange(ref this._PathChanged, newCombined, initial);
			} while (combined != initial);
		}
		remove
		{
			PathTextBox.PathChangedHandler combined = this._PathChanged;
			PathTextBox.PathChangedHandler initial;
			do
			{
				initial = combined;
				PathTextBox.PathChangedHandler newCombined = (PathTextBox.PathChangedHandler)Delegate.Remove(initial, value);
				combined = System.Threading.Interlocked.CompareExchange(ref this._PathChanged, newCombined, initial);
			} while (combined != initial);
		}
	}
	public event EventHandler SelectionChanged
	{
		add
		{
			EventHandler combined = _SelectionChanged;
			EventHandler initial;
			do
			{
				initial = combined;
				EventHandler newCombined = (EventHandler)Delegate.Combine(initial, value);
				combined = System.Threading.Interlocked.CompareExchange(ref this._SelectionChanged, newCombined, initial);
			} while (combined != initial);
		}
		remove
		{
			EventHandler combined = this._SelectionChanged;
			EventHandler initial;
			do
			{
				initial = combined;
				EventHandler newCombined = (EventHandler)Delegate.Remove(initial, value);
				combined = System.Threading.Interlocked.CompareExchange(ref this._SelectionChanged, newCombined, initial);
			} while (combined != initial);
		}
	}

	bool _ShowBrowse = true;
	protected bool showNewFolder = true;

	/// <summary>
	/// Initializes a new instance of the <see cref="FolderSelector"/> class.
	/// </summary>
	public FolderSelector()
	{
		InitializeComponent();
		UpdateControlVisibility();
	}
	/// <summary>
	/// Lets the user pick a folder, either locally or on the remote host.
	/// </summary>
	/// <param name="currentName">Current folder name to select by default.</param>
	/// <returns>True if the user selected a path; false otherwise.</returns>
	protected bool ResolvePath(ref string currentName)
	{
		try
		{
			// Host settings from base.d decide the branch below. A null host or an empty host name
			// means the local folder dialog is used.
			ZalmeZa.Commands.RemoteHostSettings hostSettings = base.ResolveHost(_HostSettings);
			// Remote mode takes its message sink and host from the command result for sessionKey,
			// and starts browsing from PathHelper.j of the current name rather than the name
			// itself.
			if (_UseRemoteHost)
			{
				string root = RemoteDirectory;
				if (!string.IsNullOrEmpty(currentName))
					root = PathHelper.GetDirectoryName(currentName);
				AdbCommand.CommandResult cfg = AdbCommand.CommandResult.Get(sessionKey);
				string selected = HostHelpers.ResolveAndCache(new MessageHandler(cfg.Handle), _UseRemoteHost, root, cfg.RootOfMappedFolder, null);
				// A null result from ResolveAndCache means nothing was picked, so the current text
				// is kept.
				if (selected == null)
					return false;
				currentName = selected;
			}
			else if (string.IsNullOrEmpty(hostSettings != null ? hostSettings.HostName : null))
			{
				// An empty current name falls back to the path stored under pathSettingsKey, if
				// any.
				_FolderBrowser.SelectedPath = MeldeTia.Tools.DataExtensions.OverrideIfDefault(currentName,
					VisualGDB.Common_GUI.CommonGUIPreferences.Instance.TryGetPath(pathSettingsKey, null));
				_FolderBrowser.ShowNewFolderButton = showNewFolder;
				if (_FolderBrowser.ShowDialog() != DialogResult.OK)
					return false;
				currentName = _FolderBrowser.SelectedPath;
			}
			else
			{
				string root = null;
				if (!string.IsNullOrEmpty(currentName))
					root = currentName;
				// The session is disposed as soon as the picker returns, whether or not a folder
				// was chosen.
				using (TargetController session = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(hostSettings, AccessFlags8.None, null))
				{
					string selected = HostHelpers.ResolveAndCache(new MessageHandler(session.OpenSession), false, root, hostSettings.HostName, null);
					if (selected == null)
						return false;
					currentName = selected;
				}
			}
			// This runs only after a successful pick, so handlers never see a cancelled choice.
			// They may rewrite the path by reference.
			if (_PathResolving != null)
				_PathResolving(this, ref currentName);
			return true;
		}
		catch 
		{
			// Any exception, including connection failures, is reported as "nothing selected" and
			// leaves Text unchanged.
			return false;
		}
	}

	/// <summary>
	/// Updates the control visibility.
	/// </summary>
	protected void UpdateControlVisibility()
	{
		// Hiding the browse button also hides both inputs, since each requires _ShowBrowse.
		btnBrowse.Visible = _ShowBrowse;
		_TxtFolderName.Visible = _AllowBrowsing && _ShowBrowse;
		_Cbitems.Visible = !_AllowBrowsing && _ShowBrowse;
	}
	/// <summary>
	/// Handles the Click event of the btn control.
	/// </summary>
	/// <param name="sender">The source of the event.</param>
	/// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
	void btn_Click(object sender, EventArgs e)
	{
		string text = Text;

		// Handlers may replace the host settings by reference before resolution, so the validity
		// check and ResolvePath below see the new host.
		if (_HostChanging != null)
			_HostChanging(this, ref _HostSettings);

		VariableManager fileserv = ExpandMacros(ref text);

		if (_PathChanged != null)
			_PathChanged(this, ref text);

		// Relative paths are expanded against the current directory only when no valid remote host
		// is set. If expansion throws, the text stays as typed.
		if (text != "" && !ZalmeZa.Commands.RemoteHostSettings.IsValid(_HostSettings))
		{
			try
			{
				text = Path.GetFullPath(text);
			}
			catch
			{
			}
		}

		// Text is assigned only on success, so cancelling keeps the previous value.
		if (ResolvePath(ref text))
		{
			CollapseMacros(fileserv, ref text);
			Text = text;
		}
	}

	/// <summary>
	/// Raises <see cref="SelectionChanged"/> when the text box or the combo box changes.
	/// </summary>
	/// <param name="sender">The sender.</param>
	/// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
	protected void RelayChanged(object sender, EventArgs e)
	{
		if (_SelectionChanged != null)
			_SelectionChanged(this, e);
	}

	public string ControlName
	{
		get { return this.Name; }
		set
		{
			// Child names are derived from this name, so they stay distinct when several selectors
			// share one form.
			_TxtFolderName.Name = value + "_txtFolderName";
			_Cbitems.Name = value + "_cbItems";
			this.Name = value;
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
			components.Dispose();
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		this._TxtFolderName = new System.Windows.Forms.TextBox();
		this._FolderBrowser = new System.Windows.Forms.FolderBrowserDialog();
		this._Cbitems = new PersistentTextComboBox();
		this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
		this.btnBrowse = new System.Windows.Forms.Button();
		this.SuspendLayout();
		// 
		// _TxtFolderName
		// 
		this._TxtFolderName.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
		this._TxtFolderName.Location = new System.Drawing.Point(0, 1);
		this._TxtFolderName.Name = "txtFolderName";
		this._TxtFolderName.Size = new System.Drawing.Size(450, 20);
		this._TxtFolderName.TabIndex = 1;
		this._TxtFolderName.TextChanged += new System.EventHandler(this.RelayChanged);
		// 
		// _FolderBrowser
		// 
		this._FolderBrowser.RootFolder = System.Environment.SpecialFolder.MyComputer;
		// 
		// _Cbitems
		// 
		this._Cbitems.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
		this._Cbitems.FormattingEnabled = true;
		this._Cbitems.Location = new System.Drawing.Point(0, 1);
		this._Cbitems.Name = "cbItems";
		this._Cbitems.Size = new System.Drawing.Size(450, 21);
		this._Cbitems.TabIndex = 3;
		this._Cbitems.Visible = false;
		this._Cbitems.SelectedIndexChanged += new System.EventHandler(this.RelayChanged);
		this._Cbitems.TextChanged += new System.EventHandler(this.RelayChanged);
		// 
		// btnBrowse
		// 
		this.btnBrowse.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
		this.btnBrowse.Image = ((System.Drawing.Image)(VisualGDB.Properties.Resources.browseFolder));
		this.btnBrowse.Location = new System.Drawing.Point(456, 0);
		this.btnBrowse.Name = "btnBrowse";
		this.btnBrowse.Size = new System.Drawing.Size(23, 23);
		this.btnBrowse.TabIndex = 2;
		this.toolTip1.SetToolTip(this.btnBrowse, "Select Directory");
		this.btnBrowse.UseVisualStyleBackColor = true;
		this.btnBrowse.Click += new System.EventHandler(this.btn_Click);
		// 
		// FolderSelector
		// 
		this.Controls.Add(this.btnBrowse);
		this.Controls.Add(this._Cbitems);
		this.Controls.Add(this._TxtFolderName);
		this.MinimumSize = new System.Drawing.Size(100, 20);
		this.ControlName = "FolderSelector";
		this.Size = new System.Drawing.Size(479, 23);
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
