/*
 * Runs a modal dialog that browses a remote host's file system by sending shell commands (pwd, ls)
 * through a MessageHandler and parsing the output lines of the ILogSession each call returns.
 * BrowseForFile works out a starting directory, shows the dialog and returns the chosen path. The
 * form's Load event calls LoadDirectory, which runs ls: a listing that finishes within 300 ms goes
 * straight to FillFileList, and a slower one is kept in listCommand and polled by a timer while a
 * progress panel blocks input. RequestedDirectory holds the directory being loaded and becomes
 * CurrentDirectory only when FillFileList runs. SysrootInfo is a separate plain data class for XML
 * serialization.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Text.RegularExpressions;
using System.ComponentModel;
using VisualTTY;
using MeldeTia.Tools;

		/// <summary>
		/// Every listing, stat and pwd goes through client.Invoke; the code treats a TryWrite
		/// result of true as the command having finished, Count as its exit code, Entries as its
		/// output lines and FilePath as error text.
		/// </summary>
		public class RemoteFileDialog : FormBase
		{
			/// <summary>
			/// Save lets OpenFileNameTextbox accept a typed name that does not exist on the remote
			/// side; Open rejects it.
			/// </summary>
			public enum DialogMode {
				Open = 0,
				Save = 1
			}

			private enum ListSortKey {
				Name = 0,
				Size = 1,
				Date = 2,
				Type = 3
			}

			/// <summary>
			/// Backing field for Mode, read by OpenFileNameTextbox to decide whether a missing path
			/// is acceptable.
			/// </summary>
			protected DialogMode CurrentMode;

			[DefaultValue (DialogMode.Open)]
			public DialogMode Mode {
				get { return CurrentMode; }
				// Only the button caption changes here; the button's DialogResult stays OK in both
				// modes.
				set {
					CurrentMode = value;
					if (CurrentMode == DialogMode.Open)
						btnOpen.Text = "&Open";
					else
						btnOpen.Text = "&Save";
				}
			}

			/// <summary>
			/// A typed path accepted through OpenFileNameTextbox wins over the list selection. A
			/// relative typed name is joined to CurrentDirectory after trailing slashes are
			/// trimmed, so "/" plus "a.txt" gives "/a.txt" and "/home/u/" plus "a.txt" gives
			/// "/home/u/a.txt".
			/// </summary>
			public string SelectedPath {
				get {
					if (ConfirmedPath != null) {
						if (!ConfirmedPath.StartsWith("/"))
							return CurrentDirectory.TrimEnd('/') + "/" + ConfirmedPath;
						else
							return ConfirmedPath;
					}
					if (lvFiles.SelectedItems == null || lvFiles.SelectedItems.Count == 0)
						return null;
					// Root is handled apart so the result is "/name" rather than "//name".
					if (CurrentDirectory == "/")
						return "/" + lvFiles.SelectedItems[0].Text;
					else
						return CurrentDirectory + "/" + lvFiles.SelectedItems[0].Text;
				}

				// Nothing is loaded here; the directory and name are stored for the next
				// LoadDirectory(null) and FillFileList. If either PathHelper call returns null the
				// remaining assignments are skipped.
				set {
					if (value == null)
						return;
					string dir = PathHelper.GetFilePath (value);
					if (dir == null)
						return;
					InitialDirectory = dir;

					string name = PathHelper.GetFileName (value);
					if (name == null)
						return;
					PendingItemName = name;
				}
			}

			MessageHandler client;

			IContainer components;
			private ToolStrip tsControls;
			private ToolStripComboBox tscbDir;
			private ToolStripButton tspUp;
			private Button btnOpen;
			private Button btnCancel;
			private ColumnHeader chName;
			private ImageList ilFileSmallIcons;
			/// <summary>
			/// Directory used when LoadDirectory is called with null, which happens on the form's
			/// Load event.
			/// </summary>
			protected string InitialDirectory;
			/// <summary>
			/// Name to select after the next listing is filled; FillFileList clears it after one
			/// use.
			/// </summary>
			protected string PendingItemName;
			/// <summary>
			/// Directory whose listing is on screen; null until the first listing succeeds, and
			/// relative paths are joined to it.
			/// </summary>
			protected string CurrentDirectory;
			/// <summary>
			/// Target of the load in progress; FillFileList copies it into CurrentDirectory, and
			/// failure paths reset it to null.
			/// </summary>
			protected string RequestedDirectory;
			/// <summary>
			/// Set only when a typed name is accepted as a file or as a Save target.
			/// </summary>
			protected string ConfirmedPath;
			private TextBox tbFileName;
			private Label lFileName;
			/// <summary>
			/// Switches both the ls flags in LoadDirectory and the line format that SortEntries and
			/// FillFileList parse.
			/// </summary>
			protected bool LongListing;
			private WaitProgressPanel iwcProgress;
			/// <summary>
			/// Polls listCommand while a slow listing runs; its Interval is not set, so the Windows
			/// Forms default of 100 ms applies.
			/// </summary>
			private Timer worker;
			private FlickerFreeListView lvFiles;
			private Label lblErrorInfo;
			/// <summary>
			/// Session of the listing still running; the dialog disposes it when it is replaced,
			/// when it finishes or when the form closes.
			/// </summary>
			ILogSession listCommand;

			/// <summary>
			/// Private, so instances come only from BrowseForFile, which sets the fields the first
			/// load needs before showing the form.
			/// </summary>
			private RemoteFileDialog (MessageHandler client)
			{
				InitializeComponent ();
				this.client = client;

				FormBase.SetControlStyle (tsControls, true);
			}

			protected override void OnShown (EventArgs e)
			{
				base.OnShown (e);
				// Focusing the list first lets Enter and Backspace work through ViewKeyPress
				// straight away.
				lvFiles.Focus ();
			}

			/// <summary>
			/// Returns the first output line of pwd, or null when no session is created,
			/// TryWrite(5000) does not report completion, or there is no output. The session is
			/// disposed on every path after it exists.
			/// </summary>
			internal static string GetWorkingDirectory (MessageHandler handler)
			{
				ILogSession session = null;
				handler.Invoke ("pwd", "", ref session);
				if (session == null)
					return null;

				using (session) {
					if (session.TryWrite (5000)) {
						List<string> lines = session.Entries;
						if (lines != null && lines.Count > 0)
							return lines [0];
					}
				}

				return null;
			}

			// Returns the selected path, or null if the dialog was cancelled
			public static string BrowseForFile (MessageHandler handler, string initialPath = null, string initialDirectory = null, string caption = null, DialogMode mode = DialogMode.Open, bool longListing = false)
			{
				// Start directory is chosen in this order: initialDirectory, then the directory
				// part of initialPath, then the remote working directory; for initialPath
				// "/etc/hosts" this gives "/etc" with "hosts" preselected.
				if (initialDirectory == null && initialPath != null)
					initialDirectory = PathHelper.GetFilePath (initialPath);

				if (string.IsNullOrEmpty (initialDirectory))
					initialDirectory = GetWorkingDirectory (handler);

				RemoteFileDialog obj = new RemoteFileDialog (handler);
				obj.InitialDirectory = initialDirectory;
				obj.Text="Browse File System on " + (caption ?? "Remote Host");
				obj.Mode = mode;
				obj.PendingItemName = PathHelper.GetFileName (initialPath);
				obj.LongListing = longListing;
				// Cancel or closing the window returns null; OK returns SelectedPath, built from
				// ConfirmedPath or the list selection.
				if (obj.ShowDialog () != DialogResult.OK)
					return null;
				return obj.SelectedPath;
			}

			/// <summary>
			/// Showing the panel shrinks the list and moves the file-name row up by the panel
			/// height plus its top margin (47 + 6 = 53 px with the designer values), and hiding
			/// moves them back by the same amount. The early return keeps repeated sets from
			/// shifting the controls twice.
			/// </summary>
			protected bool ProgressVisible{
				set{
					if (iwcProgress.Visible == value)
						return;
					if (value) {
						iwcProgress.Visible = true;
                        lvFiles.Height -= iwcProgress.Height + iwcProgress.Margin.Top;

						tbFileName.Location = new Point(tbFileName.Location.X, tbFileName.Location.Y - iwcProgress.Height - iwcProgress.Margin.Top);
						lFileName.Location = new Point(lFileName.Location.X, lFileName.Location.Y - iwcProgress.Height - iwcProgress.Margin.Top);
						// All inputs are disabled while a slow listing runs, so only the panel's
						// own abort can end the wait.
						lvFiles.Enabled = tbFileName.Enabled = btnOpen.Enabled = btnCancel.Enabled = tsControls.Enabled = false;
					} else {
						iwcProgress.Visible = false;

						lvFiles.Height += iwcProgress.Height + iwcProgress.Margin.Top;

						tbFileName.Location = new Point(tbFileName.Location.X, tbFileName.Location.Y + iwcProgress.Height + iwcProgress.Margin.Top);
						lFileName.Location = new Point(lFileName.Location.X, lFileName.Location.Y + iwcProgress.Height + iwcProgress.Margin.Top);
						lvFiles.Enabled = tbFileName.Enabled = btnOpen.Enabled = btnCancel.Enabled = tsControls.Enabled = true;
					}
				}
			}

			/// <summary>
			/// Wraps the argument in double quotes and backslash-escapes backslash, double quote,
			/// dollar and backtick, the characters a POSIX shell still treats specially inside
			/// double quotes; my "x" $y becomes "my \"x\" \$y".
			/// </summary>
			static string QuoteArgument (string arg)
			{
				StringBuilder sb = new StringBuilder ("\"");
				foreach (char ch in arg) {
					if (ch == '\\' || ch == '"' || ch == '$' || ch == '`')
						sb.Append ('\\');
					sb.Append (ch);
				}
				sb.Append ('"');
				return sb.ToString ();
			}

			/// <summary>
			/// Runs ls -1dLF on one path: -d lists the entry itself rather than its contents, -L
			/// follows symlinks, and -F appends '/' to directories, which decides isDirectory.
			/// Returns false when no session is made, the exit code is nonzero or the output is not
			/// exactly one line.
			/// </summary>
			protected bool TryStatPath (string file, out bool isDirectory)
			{
				isDirectory=false;
								
				// Relative names from the text box are resolved against the directory shown.
				if (!file.StartsWith ("/"))
					file = CurrentDirectory + "/" + file;

				ILogSession session = null;
				client.Invoke ("ls", "-1dLF " + QuoteArgument (file), ref session);
				if (session == null)
					return false;

				using (session) {
					session.TryWrite (-1);
					if (session.Count != 0)
						return false;

					List<string> lines = session.Entries;
					if (lines == null || lines.Count != 1)
						return false;

					isDirectory = lines [0].EndsWith ("/");
					return true;
				}
			}

			/// <summary>
			/// Moves directory lines ahead of all others while keeping the input order within each
			/// group; nothing is sorted by name. In short mode ["b","a/","c/"] becomes
			/// ["a/","c/","b"]; in long mode the "d " and "ld " prefixes mark directories.
			/// </summary>
			public static List<string> SortEntries (List<string> entries, bool longListing = false)
			{
				List<string> dirs = new List<string> ();
				List<string> files = new List<string> ();

				foreach (string file in entries) {
					if (longListing) {
						if (file.StartsWith ("d ") || file.StartsWith ("ld "))
							dirs.Add (file);
						else
							files.Add (file);
					}
					else if (file.EndsWith ("/"))
						dirs.Add (file);
					else 
						files.Add (file);
				}

				dirs.AddRange (files);
				return dirs;
			}

			/// <summary>
			/// Fills the combo with the given directory and the successive results of
			/// PathHelper.GetFilePath, stopping at null or a string of length one or less, and
			/// always ends with "/".
			/// </summary>
			protected void PopulatePathCombo (string remoteDir)
			{
				tscbDir.Items.Clear ();
				string origDir = remoteDir;
				while (remoteDir != null && remoteDir.Length > 1) {
					tscbDir.Items.Add (remoteDir);
					remoteDir = PathHelper.GetFilePath (remoteDir);
				}
				tscbDir.Items.Add ("/");

				// Set before Text changes so a SelectedIndexChanged caused by this update does not
				// start another LoadDirectory.
				ignoreCbSelectedIndexChanged = true;
				tscbDir.Text = origDir;
			}

			/// <summary>
			/// Null means InitialDirectory, or "/" when that is null; a relative path is joined to
			/// CurrentDirectory. Short mode runs ls -1ALF: one name per line, hidden entries
			/// without . and .., symlinks followed and a type character appended. Long mode passes
			/// only -F and expects each line to start with a type prefix.
			/// </summary>
			protected void LoadDirectory (string remoteDir = null)
			{
				if (client == null)
					return;

				string absPath;
				
				if (remoteDir == null)
				{
					if (InitialDirectory == null)
						absPath = "/";
					else
						absPath = InitialDirectory == null ? "" : InitialDirectory;
				}
				else 
					absPath = remoteDir;

				if (!absPath.StartsWith ("/"))
					absPath = CurrentDirectory + "/" + absPath;

				this.RequestedDirectory = absPath;

				try {
					ILogSession session = null;
					try {
						string flags = "-1ALF";
						if (LongListing)
							flags = "-F";
						client.Invoke ("ls", string.Format ("{0} {1}", flags, QuoteArgument (absPath)), ref session);
						if (session == null)
							return;
					} catch {
						return;
					}

					// A listing that completes within 300 ms is handled inline; a slower one goes
					// to the timer.
					if (session.TryWrite (300)) {
						//The operation completed immediately
						using (session) {
							// A nonzero exit code still counts as success when there are output
							// lines; the listing is shown and FilePath appears in the red error
							// label.
							if (session.Count == 0 || session.Entries != null && session.Entries.Count != 0)
								FillFileList (session.Entries, session.FilePath);
							else {
								worker.Enabled = false;
								string error = session.FilePath;
								if (string.IsNullOrEmpty (error))
									MessageBox.Show ("'ls -1' failed with code: " + session.Count.ToString () + ". Non-existent directory?", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
								else
									MessageBox.Show (error, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
								listCommand = null;
								RequestedDirectory = null;
								// Falls back to root only when nothing has been shown yet, so a
								// bad start directory does not leave an empty dialog; the absPath
								// check stops the recursion at "/".
								if (CurrentDirectory == null && absPath != "/")
									LoadDirectory ("/");
							}
						}
					} else {
						// The operation is taking too long, show the progress bar
						ProgressVisible = true;
						// Only the latest request is polled; any older pending session is
						// disposed.
						if (listCommand != null)
							listCommand.Dispose ();
						listCommand = session;
						worker.Enabled = true;
					}
				} catch (Exception ex) {
					MessageBox.Show (ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
					ProgressVisible = false;
					listCommand = null;
					worker.Enabled = false;
					RequestedDirectory = null;
				}
			}
			
			/// <summary>
			/// Polls with TryWrite(0) so the UI thread never blocks, using the same success test as
			/// LoadDirectory. A null listCommand means an abort happened, so polling stops and the
			/// UI is restored.
			/// </summary>
			void worker_Tick (object sender, EventArgs e)
			{
				if (listCommand == null) {
					worker.Enabled = false;
					RequestedDirectory = null;
					ProgressVisible = false;
					return;
				}

				if (listCommand.TryWrite (0)) {
					ProgressVisible = false;
					if (listCommand.Count == 0 || (listCommand.Entries != null && listCommand.Entries.Count != 0)) {
						worker.Enabled = false;
						FillFileList (listCommand.Entries, listCommand.FilePath);
						RequestedDirectory = null;
					} else {
						worker.Enabled = false;
						MessageBox.Show ("Command returned with code: " + listCommand.Count.ToString (), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
						RequestedDirectory = null;
					}

					// The finished session is released on both outcomes, so the next tick takes
					// the null branch only if the timer were still on.
					listCommand.Dispose ();
					listCommand = null;
				}
			}

			/// <summary>
			/// Commits RequestedDirectory as CurrentDirectory and rebuilds the list. A null list is
			/// treated as empty, and a non-empty errorString is shown in the label without blocking
			/// the listing.
			/// </summary>
			protected void FillFileList (List<string> remoteDirectoryContents, string errorString)
			{
				if (remoteDirectoryContents == null)
					remoteDirectoryContents = new List<string> ();

				if (string.IsNullOrEmpty (errorString))
					lblErrorInfo.Visible = false;
				else {
					lblErrorInfo.Visible = true;
					lblErrorInfo.Text = errorString;
				}

				// Update the directory text combo
				PopulatePathCombo (RequestedDirectory); 
				
				// Update the current directory
				this.CurrentDirectory = this.RequestedDirectory;
				
				// Clear the list of items
				lvFiles.Items.Clear ();
				
				// Sort the files
				remoteDirectoryContents = SortEntries (remoteDirectoryContents, LongListing);
				
				// Type characters that ls -F appends; short mode strips trailing occurrences from
				// each name.
				char [] toTrim = new char [] { '/', '*', '@', '|', '=' };
								
				// Matches lines of the form stat '…' failed:… so they are skipped rather than
				// listed as files.
				Regex statErr = new Regex ("stat '(.*)' failed:.*");
				
				// Used only to measure name widths for the single column.
				Graphics g = Graphics.FromHwnd (Handle);
				
				// Used to calculate the width of the column to display the filename
				int chWidth = 100;
				
				foreach (string entry in remoteDirectoryContents) {
					
					// Image indexes follow ilFileSmallIcons: 0 folder, 1 document, 2 application,
					// 3 gear. Lines that match no rule keep 1 and their full text.
					int image = 1;
					
					string fname = entry;
					
					if (string.IsNullOrEmpty (entry))
						continue;
					
					// The last character set by -F picks the icon: '/' directory, '*' executable,
					// and '=', '@' or '|' for socket, symlink or pipe.
					if (!LongListing) {
						switch (entry [entry.Length - 1]) {
                            case '/':
                                image = 0;
                                break;
                            case '*':
                                image = 2;
                                break;
                            case '=':
                            case '@':
                            case '|':
                                image = 3;
                                break;
						}
						
						fname = entry.TrimEnd (toTrim);
					} else {
						// Long lines carry a prefix ending in a space: "- " file, "d " directory,
						// "ld " link shown as a directory, and "l- " or "l? " shown as files. The
						// prefix is cut from the name, so "ld lib" becomes "lib" with the folder
						// icon.
						switch (entry [0]) {
                            case '-':
                                if (entry.StartsWith ("- ")) {
                                    fname = entry.Substring (2);
                                    image = 1;
                                }
                                break;
                            case 'd':
                                if (entry.StartsWith ("d ")) {
                                    fname = entry.Substring (2);
                                    image = 0;
                                }
                                break;
                            case 'l':
                                if (entry.StartsWith ("ld ")) {
                                    fname = entry.Substring (3);
                                    image = 0;
                                } else if (entry.StartsWith ("l- ")) {
                                    fname = entry.Substring (3);
                                    image = 1;
                                } else if (entry.StartsWith ("l? ")) {
                                    fname = entry.Substring (3);
                                    image = 1;
                                }
                                break;
                            case 's':
                                // ls will show stat errors on file + symlinks we know we can't access. 
                                if (statErr.Match (entry).Success) 
                                    continue;
                                break;
						}
					}
					
					// Update the column width
					SizeF size = g.MeasureString (fname, lvFiles.Font);
					// Column width is the widest measured name, at least 100 px; 20 px of padding
					// is added after the loop.
					int length = (int)size.Width;
					chWidth = Math.Max (chWidth, length);

					// Add the file to the list
					lvFiles.Items.Add (fname, image);
					
				}
				
				// Select the pending item
				if (PendingItemName != null) {
					// Runs after the list is filled so the item exists, and is cleared so later
					// loads do not select it again.
					SelectItemByName (PendingItemName);
					PendingItemName = null;
				}
				else if (lvFiles.Items.Count > 0)
					lvFiles.Items[0].Focused = true;
				
				// Update the column width
				lvFiles.Columns[0].Width = chWidth + 20;
				
			}
			
			/// <summary>
			/// Selects the first item whose text matches exactly, case-sensitive, and scrolls it
			/// into view; selecting a file also copies its name to the text box through
			/// SelectedIndexChanged.
			/// </summary>
			protected void SelectItemByName (string file)
			{
				if (file == null || lvFiles.Items.Count == 0)
					return;
				
				foreach (ListViewItem it in lvFiles.Items) {
					if (it.Text == file) {
						it.Focused = true;
						it.Selected = true;
						lvFiles.EnsureVisible (it.Index);
						return;
					}
				}
			}
			
			/// <summary>
			/// Wired to the form's Load event, so the null argument loads InitialDirectory or root.
			/// </summary>
			void btnUp_Click (object sender, EventArgs e)
			{
				LoadDirectory (null);
			}
						
			/// <summary>
			/// Goes to the parent and preselects the child just left: "/usr/lib" gives pos 4,
			/// newDir "/usr" and pending "lib"; "/usr" gives pos 0, so newDir becomes "/". Wired to
			/// the Up toolbar button and to Backspace.
			/// </summary>
			void btnBack_Click (object sender, EventArgs e)
			{
				if (CurrentDirectory == null || CurrentDirectory.Length <= 1) 
					return;
				
				int pos = CurrentDirectory.LastIndexOf ('/');
				string newDir = CurrentDirectory.Substring (0, pos);
				newDir = newDir.TrimEnd (new char [] { '/' }); 
				
				if (pos == 0)
					newDir = "/";
				
				PendingItemName = CurrentDirectory.Substring (pos + 1);
				LoadDirectory (newDir);
			}
			
			void lvFiles_DoubleClick (object sender, EventArgs e)
			{
				// Anything but exactly one directory item is treated as an Open click.
				if (lvFiles.SelectedItems == null || lvFiles.SelectedItems.Count != 1 || lvFiles.SelectedItems[0].ImageIndex != 0) {
					btnOpen_Click (sender, e);
					return;
				}
				
				string newDir;
				
				if (CurrentDirectory == null) 
					return;
				
				newDir = CurrentDirectory + "/" + lvFiles.SelectedItems[0].Text;

				// At root the join gives "//name", so the first slash is removed.
				if (CurrentDirectory == "/") {
					// Root, so need to strip off the first slash
					newDir = newDir.Substring(1);
				}
				newDir = newDir.TrimEnd (new char[] { '/' });
				
				LoadDirectory (newDir);
			}

			void lvFiles_SelectedIndexChanged (object sender, EventArgs e)
			{
				// Only file names go into the text box; selecting a directory leaves the typed
				// text alone.
				if (lvFiles.SelectedItems.Count != 1 || lvFiles.SelectedItems[0].ImageIndex == 0)
					return;
				tbFileName.Text = lvFiles.SelectedItems[0].Text;
			}

			/// <summary>
			/// The text box is tried first, then the list selection. btnOpen carries DialogResult
			/// OK, so the form closes after the click unless this code sets None.
			/// </summary>
			void btnOpen_Click (object sender, EventArgs e)
			{				
				if (!string.IsNullOrEmpty (tbFileName.Text)) {
					if (OpenFileNameTextbox ())
						return;
				}
				
				if (lvFiles.SelectedItems == null || lvFiles.SelectedItems.Count == 0)
					return;
								
				if (lvFiles.SelectedItems[0].ImageIndex != 0) {
					DialogResult = DialogResult.OK;
					return;
				}

				string newDir = CurrentDirectory + "/" + lvFiles.SelectedItems[0].Text;
				
				// Keeps the dialog open while it navigates into the selected directory.
				DialogResult = DialogResult.None;
				LoadDirectory (newDir);
			}

			/// <summary>
			/// Returns true when the typed text was handled: an existing directory is entered and
			/// the text cleared, an existing file is accepted, and in Save mode a missing path is
			/// accepted too. A missing path in Open mode returns false so the caller can fall back.
			/// </summary>
			bool OpenFileNameTextbox ()
			{
				bool isDir;
				if (TryStatPath (this.tbFileName.Text, out isDir)) {
					if (isDir) {
						LoadDirectory (tbFileName.Text);
						tbFileName.Text = "";
						DialogResult = DialogResult.None;
					} else {
						ConfirmedPath = tbFileName.Text;
						DialogResult = DialogResult.OK;
					}
					return true;
				}
				else {
					if (CurrentMode == DialogMode.Save) {
						ConfirmedPath = tbFileName.Text;
						DialogResult = DialogResult.OK;
						return true;
					} else
						return false;
				}
			}

			/// <summary>
			/// Trailing slashes are trimmed except on "/" itself, and the caret is moved to the end
			/// of the text after loading.
			/// </summary>
			void tscbDir_KeyDown (object sender, KeyEventArgs e)
			{
				if (e.KeyCode == Keys.Enter) {
					if (tscbDir.Text.Length > 1 && tscbDir.Text.EndsWith ("/"))
						tscbDir.Text = tscbDir.Text.TrimEnd (new char[] { '/' });
					LoadDirectory (tscbDir.Text);
					tscbDir.SelectionStart = tscbDir.Text.Length;
					tscbDir.SelectionLength = 0;
				}
			}

			/// <summary>
			/// Enter in the combo or the list is not turned into an AcceptButton click; their own
			/// KeyDown and KeyPress handlers navigate instead.
			/// </summary>
			protected override bool ProcessDialogKey (Keys keyData)
			{
				if (keyData == Keys.Enter) {
					if (ActiveControl == tscbDir.Control)
						return false;
					if (ActiveControl == lvFiles)
						return false;
				}
				return base.ProcessDialogKey (keyData);
			}
			
			/// <summary>
			/// Enter tries the typed name, reports it missing if it cannot be handled, then passes
			/// the same text to LoadDirectory.
			/// </summary>
			void tbFileName_KeyDown (object sender, KeyEventArgs e)
			{
				if (e.KeyCode != Keys.Enter)
					return;
				
				if (!OpenFileNameTextbox ())
					MessageBox.Show (tbFileName.Text + " does not exist", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				LoadDirectory (tbFileName.Text);
			}
						
			/// <summary>
			/// One-shot flag set by PopulatePathCombo and cleared by the next SelectedIndexChanged.
			/// </summary>
			bool ignoreCbSelectedIndexChanged;
			void tscbDir_SelectedIndexChanged (object sender, EventArgs e)
			{
				if (ignoreCbSelectedIndexChanged) {
					ignoreCbSelectedIndexChanged = false;
					return;
				}
				
				// A negative index means the text was typed rather than picked from the list.
				if (tscbDir.SelectedIndex < 0)
					return;
				
				LoadDirectory (tscbDir.SelectedItem.ToString ());
			}
			
			/// <summary>
			/// Stretches the combo to fill the toolstrip width left after the other items and their
			/// margins, never below zero.
			/// </summary>
			void tsControls_Layout (object sender, LayoutEventArgs e)
			{
				Rectangle rect = tsControls.DisplayRectangle;
				int combox_width = rect.Width;
				
				foreach (ToolStripItem item in tsControls.Items) {
					if (item != tscbDir) {
						combox_width -= item.Width;
						combox_width -= item.Margin.Horizontal;
					}
				}
				tscbDir.Width = Math.Max (0, combox_width - tscbDir.Margin.Horizontal);
			} 
			
			private void ResizeForm (object sender, EventArgs e)
			{
				// The toolstrip has AutoSize off, so a relayout is forced to rerun the combo
				// sizing on each resize.
				tsControls.PerformLayout ();
			}
			
			void ViewKeyPress (object sender, KeyPressEventArgs e)
			{
				// Enter acts like a double-click and Backspace goes to the parent directory.
				if (e.KeyChar == '\r') 
					lvFiles_DoubleClick (sender, e);
				else if (e.KeyChar == '\b') {
					btnBack_Click (sender, e);
				}
			}

			/// <summary>
			/// Raised by the progress panel's Abort; clearing RequestedDirectory keeps
			/// CurrentDirectory as the directory shown.
			/// </summary>
			void worker_Abort (object sender, EventArgs e)
			{
				worker.Enabled = false;
				RequestedDirectory = null;
				ProgressVisible = false;
				listCommand = null;
			}
			
			protected override void OnClosed(EventArgs e)
			{
				base.OnClosed(e);
				// A listing still pending at close is disposed here; no timer tick will reach it
				// after this.
				if (listCommand != null) {
					listCommand.Dispose ();
				}
			}
			
			#region Windows Forms auto-generated code
			protected override void Dispose (bool disposing)
			{
				// components owns the image list and the timer created with it.
				if (disposing && components != null) {
					components.Dispose ();
				}
				base.Dispose (disposing);
			}
			
			// NOTE: The following procedure is required by the Windows Form Designer. It can be modified using the Form Designer.  Do not modify it using the code editor.
			private void InitializeComponent () {
				this.components = new System.ComponentModel.Container ();
				System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager (typeof (RemoteFileDialog));
				this.ilFileSmallIcons = new System.Windows.Forms.ImageList (this.components);
				this.tsControls = new System.Windows.Forms.ToolStrip ();
				this.tscbDir = new System.Windows.Forms.ToolStripComboBox ();
				this.tspUp = new System.Windows.Forms.ToolStripButton ();
				this.btnOpen = new System.Windows.Forms.Button ();
				this.btnCancel = new System.Windows.Forms.Button ();
				this.tbFileName = new System.Windows.Forms.TextBox ();
				this.lFileName = new System.Windows.Forms.Label ();
				this.worker = new System.Windows.Forms.Timer (this.components);
				this.iwcProgress = new WaitProgressPanel ();
				this.lvFiles = new FlickerFreeListView ();
				this.chName = new System.Windows.Forms.ColumnHeader ();
				this.lblErrorInfo = new System.Windows.Forms.Label ();
				this.tsControls.SuspendLayout ();
				this.SuspendLayout ();
				// 
				// ilFileSmallIcons
				// 
				this.ilFileSmallIcons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject ("ilFileSmallIcons.ImageStream")));
				this.ilFileSmallIcons.TransparentColor = System.Drawing.Color.Transparent;
				// Index order here is what FillFileList's image numbers refer to.
				this.ilFileSmallIcons.Images.SetKeyName (0, "FolderOpen_16x16_72.png");
				this.ilFileSmallIcons.Images.SetKeyName (1, "DocumentHS.png");
				this.ilFileSmallIcons.Images.SetKeyName (2, "Generic_Application.ico");
				this.ilFileSmallIcons.Images.SetKeyName (3, "gear16.png");
				// 
				// tsControls
				// 
				this.tsControls.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				            | System.Windows.Forms.AnchorStyles.Right)));
				this.tsControls.AutoSize = false;
				this.tsControls.Dock = System.Windows.Forms.DockStyle.None;
				this.tsControls.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
				this.tsControls.Items.AddRange (new System.Windows.Forms.ToolStripItem[] {
				            this.tscbDir,
				            this.tspUp});
				this.tsControls.Location = new System.Drawing.Point (12, 9);
				this.tsControls.Name = "tsControls";
				this.tsControls.Size = new System.Drawing.Size (460, 25);
				this.tsControls.TabIndex = 1;
				this.tsControls.TabStop = true;
				this.tsControls.Text = "toolStrip1";
				this.tsControls.Layout += new System.Windows.Forms.LayoutEventHandler (this.tsControls_Layout);
				// 
				// tscbDir
				// 
				this.tscbDir.AutoSize = false;
				this.tscbDir.DropDownWidth = 121;
				this.tscbDir.Name = "tscbDir";
				this.tscbDir.Size = new System.Drawing.Size (121, 23);
				this.tscbDir.SelectedIndexChanged += new System.EventHandler (this.tscbDir_SelectedIndexChanged);
				this.tscbDir.KeyDown += new System.Windows.Forms.KeyEventHandler (this.tscbDir_KeyDown);
				// 
				// tspUp
				// 
				this.tspUp.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
				this.tspUp.Image = ((System.Drawing.Image)(resources.GetObject ("tspUp.Image")));
				this.tspUp.ImageTransparentColor = System.Drawing.Color.Magenta;
				this.tspUp.Name = "tspUp";
				this.tspUp.Size = new System.Drawing.Size (23, 22);
				this.tspUp.Text = "Up";
				// The Up button goes to the parent directory through btnBack_Click.
				this.tspUp.Click += new System.EventHandler (this.btnBack_Click);
				// 
				// btnOpen
				// 
				this.btnOpen.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
				// Makes any click close the dialog unless the handler resets DialogResult.
				this.btnOpen.DialogResult = System.Windows.Forms.DialogResult.OK;
				this.btnOpen.Location = new System.Drawing.Point (316, 227);
				this.btnOpen.Name = "btnOpen";
				this.btnOpen.Size = new System.Drawing.Size (75, 23);
				this.btnOpen.TabIndex = 4;
				this.btnOpen.Text = "&Open";
				this.btnOpen.UseVisualStyleBackColor = true;
				this.btnOpen.Click += new System.EventHandler (this.btnOpen_Click);
				// 
				// btnCancel
				// 
				this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
				this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
				this.btnCancel.Location = new System.Drawing.Point (397, 227);
				this.btnCancel.Name = "btnCancel";
				this.btnCancel.Size = new System.Drawing.Size (75, 23);
				this.btnCancel.TabIndex = 5;
				this.btnCancel.Text = "Cancel";
				this.btnCancel.UseVisualStyleBackColor = true;
				// 
				// tbFileName
				// 
				this.tbFileName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				            | System.Windows.Forms.AnchorStyles.Right)));
				this.tbFileName.Location = new System.Drawing.Point (70, 201);
				this.tbFileName.Name = "tbFileName";
				this.tbFileName.Size = new System.Drawing.Size (402, 20);
				this.tbFileName.TabIndex = 5;
				this.tbFileName.KeyDown += new System.Windows.Forms.KeyEventHandler (this.tbFileName_KeyDown);
				// 
				// lFileName
				// 
				this.lFileName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
				this.lFileName.AutoSize = true;
				this.lFileName.Location = new System.Drawing.Point (9, 204);
				this.lFileName.Name = "lFileName";
				this.lFileName.Size = new System.Drawing.Size (55, 13);
				this.lFileName.TabIndex = 6;
				this.lFileName.Text = "File name:";
				// 
				// worker
				// 
				this.worker.Tick += new System.EventHandler (this.worker_Tick);
				// 
				// iwcProgress
				// 
				this.iwcProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				            | System.Windows.Forms.AnchorStyles.Right)));
				this.iwcProgress.IsProgressBar = true;
				this.iwcProgress.Info = "Waiting to complete...";
				this.iwcProgress.Location = new System.Drawing.Point (12, 174);
				this.iwcProgress.Margin = new System.Windows.Forms.Padding (3, 6, 3, 3);
				this.iwcProgress.MinimumSize = new System.Drawing.Size (300, 47);
				this.iwcProgress.Name = "iwcProgress";
				this.iwcProgress.Size = new System.Drawing.Size (460, 47);
				this.iwcProgress.TabIndex = 3;
				this.iwcProgress.Visible = false;
				// Abort ends a slow listing through worker_Abort.
				this.iwcProgress.Abort += new System.EventHandler (this.worker_Abort);
				// 
				// lvFiles
				// 
				this.lvFiles.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				            | System.Windows.Forms.AnchorStyles.Left) 
				            | System.Windows.Forms.AnchorStyles.Right)));
				this.lvFiles.Columns.AddRange (new System.Windows.Forms.ColumnHeader[] {
				            this.chName});
				this.lvFiles.GridLines = true;
				this.lvFiles.HideSelection = false;
				this.lvFiles.Location = new System.Drawing.Point (12, 37);
				this.lvFiles.MultiSelect = false;
				this.lvFiles.Name = "lvFiles";
				this.lvFiles.Size = new System.Drawing.Size (460, 158);
				this.lvFiles.SmallImageList = this.ilFileSmallIcons;
				this.lvFiles.TabIndex = 2;
				this.lvFiles.UseCompatibleStateImageBehavior = false;
				// List view with one column whose width FillFileList sets from the measured names.
				this.lvFiles.View = System.Windows.Forms.View.List;
				this.lvFiles.SelectedIndexChanged += new System.EventHandler (this.lvFiles_SelectedIndexChanged);
				this.lvFiles.DoubleClick += new System.EventHandler (this.lvFiles_DoubleClick);
				this.lvFiles.KeyPress += new System.Windows.Forms.KeyPressEventHandler (this.ViewKeyPress);
				// 
				// chName
				// 
				this.chName.Text = "Name";
				this.chName.Width = 100;
				// 
				// lblErrorInfo
				// 
				this.lblErrorInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				            | System.Windows.Forms.AnchorStyles.Right)));
				this.lblErrorInfo.ForeColor = System.Drawing.Color.Red;
				this.lblErrorInfo.Location = new System.Drawing.Point (12, 227);
				this.lblErrorInfo.Name = "lblErrorInfo";
				this.lblErrorInfo.Size = new System.Drawing.Size (298, 28);
				this.lblErrorInfo.TabIndex = 7;
				this.lblErrorInfo.Text = "Error information";
				this.lblErrorInfo.Visible = false;
				// 
				// RemoteFileDialog
				// 
				this.AcceptButton = this.btnOpen;
				this.AutoScaleDimensions = new System.Drawing.SizeF (6F, 13F);
				this.CancelButton = this.btnCancel;
				this.ClientSize = new System.Drawing.Size (484, 262);
				this.Controls.Add (this.lblErrorInfo);
				this.Controls.Add (this.iwcProgress);
				this.Controls.Add (this.lFileName);
				this.Controls.Add (this.tbFileName);
				this.Controls.Add (this.btnCancel);
				this.Controls.Add (this.btnOpen);
				this.Controls.Add (this.tsControls);
				this.Controls.Add (this.lvFiles);
				this.MaximizeBox = false;
				this.MinimizeBox = false;
				this.MinimumSize = new System.Drawing.Size (340, 218);
				this.Name = "RemoteOpenFileForm";
				this.ShowIcon = false;
				this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
				this.Text = "Download a File with SCP";
				// The first directory load starts from the Load event.
				this.Load += new System.EventHandler (this.btnUp_Click);
				this.Resize += new System.EventHandler (this.ResizeForm);
				this.tsControls.ResumeLayout (false);
				this.tsControls.PerformLayout ();
				this.ResumeLayout (false);
				this.PerformLayout ();
			}
			#endregion
		}





namespace VisualTTY
{
	/// <summary>
	/// Public fields are what XmlSerializer writes; FileName is a const, and XmlSerializer never
	/// serializes constants.
	/// </summary>
	public class SysrootInfo
	{
		public DateTime UpdateTime;
		public string HostNameOfOrigin;
		public string[] SynchronizedDirectories;

		[XmlIgnore]
		public const string FileName = "SysrootInfo.xml";
	}
}
