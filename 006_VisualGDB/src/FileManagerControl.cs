/*
 * Shows a file tree in a grid and drives it entirely through shell commands sent over a
 * MessageHandler: ls -l -a for listings, ls -F to probe symbolic links, mkdir and rm -r -f for
 * changes. Each operation builds a CommandBatch and queues its Run on the worker. Run passes the
 * batch back through BeginInvoke to one of three completion handlers on the UI thread. Listing
 * output is parsed into FileEntry2 records and turned into FolderNode rows by AddChildren; any
 * symbolic links found are probed in a follow-up batch that rewrites their kind and icon.
 * Modifications end by relisting the affected parent folders. Bind must be called first, because
 * every operation returns early while no MessageHandler is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MeldeTia;
using VisualGDB.Backend;
using MeldeTia.Tools;

public class FileManagerControl : DpiAwareUserControl
{
    /// <summary>
    /// Grid node that carries the parsed listing entry. The kind is stored as an int in ImageIndex as well,
    /// so a later change to Info.Kind must also update ImageIndex, as OnProbeCompleted does.
    /// </summary>
    protected class FolderNode : GridNode
    {
        /// <summary>
        /// Parsed listing entry for this row. OnCellValueNeeded reads its Date, Size, Permissions
        /// and Details to fill the grid columns, and every command built for this node uses its
        /// FullPath.
        /// </summary>
        public FileEntry2 Info;

        public FolderNode(FileEntry2 info)
            : base(info.Name)
        {
            this.Info = info;
            this.ImageIndex = ((int)info.Kind);
        }

        /// <summary>
        /// Follows the Parent links upward from this node. A node is never reported as its own
        /// descendant, because the loop steps away from this node before the first comparison.
        /// </summary>
        public bool IsDescendantOf(GridNode ancestor)
        {
            GridNode node = this;
            while ((node = node.Parent) != null)
            {
                if (node == ancestor)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Supplies the validation callback for the new-folder dialog. One shared instance backs a
    /// delegate that OnNewFolderClick caches in ValidationHandler on first use.
    /// </summary>
    private sealed class FolderNameValidator
    {
        /// <summary>
        /// Created lazily by OnNewFolderClick, then reused for every later dialog.
        /// </summary>
        public static TextInputDialog.ValidationDelegate ValidationHandler;

        public static readonly FileManagerControl.FolderNameValidator Instance;

        static FolderNameValidator()
        {
            FileManagerControl.FolderNameValidator.Instance = new FileManagerControl.FolderNameValidator();
        }

        /// <summary>
        /// Returns an error message when the name contains a forward slash, and null otherwise. A
        /// name such as "a/b" is rejected because it would be joined straight onto the parent path
        /// and name a nested location.
        /// </summary>
        internal string ValidateFolderName(object sender, string name)
        {
            string result;
            if (name.Contains("/"))
            {
                result = "Folder name cannot contain slashes!";
            }
            else
            {
                result = null;
            }
            return result;
        }
    }

    /// <summary>
    /// Completion handler that receives the finished batch on the UI thread. It is invoked through
    /// the owner control's BeginInvoke.
    /// </summary>
    private delegate void CommandCallback(FileManagerControl.CommandBatch batch);

    /// <summary>
    /// One row of a long listing kept as raw text fields. Size stays a string and is only parsed
    /// when the size column is drawn.
    /// </summary>
    protected class FileEntry2
    {
        /// <summary>
        /// The numeric value of each kind is used directly as the node's ImageIndex. The order of
        /// these members must stay in step with the image order set in InitializeComponent.
        /// </summary>
        public enum FileKind
        {
            Directory,
            Unknown,
            Other,
            RegularFile,
            BlockDevice,
            Pipe2,
            Socket,
            SymbolicLink
        }

        public string Name;

        public FileManagerControl.FileEntry2.FileKind Kind;

        public string Date;

        public string Size;

        public string Permissions;

        public string Details;

        public string FullPath;
    }

    /// <summary>
    /// Collects shell commands and runs them through one MessageHandler. Consecutive commands are
    /// merged into a single line with an echoed marker between them, and the output is later split
    /// back into one block per original command.
    /// </summary>
    private class CommandBatch
    {
        /// <summary>
        /// One entry per merged command line, in run order. An entry can be null when Invoke
        /// returns no session. The completion handlers dispose every non-null entry.
        /// </summary>
        public System.Collections.Generic.List<ILogSession> results = new System.Collections.Generic.List<ILogSession>();

        protected readonly MessageHandler session;

        protected System.Collections.Generic.List<string> commands = new System.Collections.Generic.List<string>();

        protected readonly FileManagerControl owner;

        /// <summary>
        /// The constructor always overwrites this with the value passed in, so that value is the
        /// effective merge limit.
        /// </summary>
        protected readonly int maxLength = 2147483647;

        protected readonly FileManagerControl.CommandCallback callback;

        /// <summary>
        /// Appended between merged commands so that the marker line is printed between their
        /// outputs. GetOutputLines splits on it.
        /// </summary>
        protected const string SeparatorCommand = ";echo \"//////\";";

        protected const string Separator = "//////";

        /// <summary>
        /// Empty or null commands are ignored. A command is appended to the last merged line when
        /// the two command lengths together stay within maxLength; otherwise it starts a new line.
        /// Example with maxLength 100: a last line of 40 characters and a new command of 30 give
        /// 70, so they merge into a single line joined by SeparatorCommand. A new command of 70
        /// would give 110 and be added as a second line instead.
        /// </summary>
        public void AddCommand(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                return;
            }
            if (this.commands.Count != 0)
            {
                string lastCommand = this.commands[this.commands.Count - 1];
                if (lastCommand.Length + command.Length <= this.maxLength)
                {
                    int index = this.commands.Count - 1;
                    this.commands[index] = this.commands[index] + SeparatorCommand + command;
                    return;
                }
            }
            this.commands.Add(command);
        }

        /// <summary>
        /// Invokes each merged line in turn and records the session it yields. It then queues
        /// InvokeCallback on the owner's UI thread. With no commands it returns before that point,
        /// so the callback never fires; this happens, for example, when ProbeNodes is given an
        /// empty list. An exception from BeginInvoke is swallowed, and then the callback does not
        /// run either.
        /// </summary>
        public void Run()
        {
            if (this.commands == null || this.commands.Count == 0)
            {
                return;
            }
            for (int i = 0; i < this.commands.Count; i++)
            {
                ILogSession logSession = null;
                this.session.Invoke(this.commands[i], null, ref logSession);
                this.results.Add(logSession);
                if (logSession != null)
                {
                    logSession.TryWrite(-1);
                }
            }
            try
            {
                this.owner.BeginInvoke(new ThreadStart(this.InvokeCallback));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Splits every session's entries into blocks at Separator lines, skipping empty lines.
        /// Each session's trailing block is also closed, so block i lines up with the i-th command
        /// added to the batch. Example: entries "a", "//////", "b" produce the blocks ["a"] and
        /// ["b"]. Returns null when there are no results or when any session has null Entries.
        /// </summary>
        public System.Collections.Generic.List<System.Collections.Generic.List<string>> GetOutputLines()
        {
            System.Collections.Generic.List<System.Collections.Generic.List<string>> blocks = null;
            if (this.results == null || this.results.Count < 1)
            {
                return null;
            }
            System.Collections.Generic.List<string> block = new System.Collections.Generic.List<string>();
            foreach (ILogSession current in this.results)
            {
                if (current.Entries == null)
                {
                    return null;
                }
                string[] entries = current.Entries.ToArray();
                for (int i = 0; i < entries.Length; i++)
                {
                    string text = entries[i];
                    if (!string.IsNullOrEmpty(text))
                    {
                        if (text == Separator)
                        {
                            if (blocks == null)
                            {
                                blocks = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
                            }
                            blocks.Add(block);
                            block = new System.Collections.Generic.List<string>();
                        }
                        else
                        {
                            block.Add(text);
                        }
                    }
                }
                if (blocks == null)
                {
                    blocks = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
                }
                blocks.Add(block);
                block = new System.Collections.Generic.List<string>();
            }
            return blocks;
        }

        /// <summary>
        /// Joins the FilePath of each session whose Count is non-zero and whose FilePath is set,
        /// each followed by a semicolon. An empty string means no session reported anything this
        /// way, and the handlers treat that as no error.
        /// </summary>
        public string GetErrorText()
        {
            string text = "";
            foreach (ILogSession current in this.results)
            {
                if (current.Count != 0 && !string.IsNullOrEmpty(current.FilePath))
                {
                    text = text + current.FilePath + ";";
                }
            }
            return text;
        }

        public CommandBatch(FileManagerControl owner, MessageHandler session, FileManagerControl.CommandCallback callback, int maxLength)
        {
            this.owner = owner;
            this.session = session;
            this.callback = callback;
            this.maxLength = maxLength;
        }

        /// <summary>
        /// Runs on the UI thread because Run schedules it with the owner control's BeginInvoke.
        /// </summary>
        private void InvokeCallback()
        {
            this.callback.Invoke(this);
        }
    }

    /// <summary>
    /// Listing batch that remembers where the results belong. ParentNode is null for the root
    /// folder "/", and ListingItems is the collection AddChildren will replace.
    /// </summary>
    private class ListingBatch : FileManagerControl.CommandBatch
    {
        public readonly GridNode.GridNodeCollection ListingItems;

        public readonly FileManagerControl.FolderNode ParentNode;

        public ListingBatch(FileManagerControl owner, MessageHandler session, FileManagerControl.CommandCallback callback, FileManagerControl.FolderNode parentNode, GridNode.GridNodeCollection listingItems, int maxLength) : base(owner, session, callback, maxLength)
        {
            this.ListingItems = listingItems;
            this.ParentNode = parentNode;
        }
    }

    /// <summary>
    /// Batch tied to grid nodes. For probes, Nodes is index-aligned with the commands, so output
    /// block i belongs to Nodes[i]. For modifications, Nodes holds the parent folders to relist,
    /// where null stands for the root.
    /// </summary>
    private class NodeBatch : FileManagerControl.CommandBatch
    {
        public System.Collections.Generic.List<FileManagerControl.FolderNode> Nodes;

        public NodeBatch(FileManagerControl owner, MessageHandler session, FileManagerControl.CommandCallback callback, System.Collections.Generic.List<FileManagerControl.FolderNode> nodes, int maxLength) : base(owner, session, callback, maxLength)
        {
            this.Nodes = nodes;
        }
    }

    /// <summary>
    /// Paths are inserted between double quotes, so callers pass them through EscapeShellArgument
    /// first.
    /// </summary>
    private const string ListCommandFormat = "ls -l -a \"{0}\"";

    private const string DeleteCommandFormat = "rm -r -f \"{0}\"";

    private const string MakeDirCommandFormat = "mkdir \"{0}\"";

    /// <summary>
    /// Single queue for every batch Run, so batches are processed in the order they are queued.
    /// </summary>
    private QueuedWorkerThread worker = new QueuedWorkerThread();

    private MessageHandler messageHandler;

    private ErrorLineCollection uploadHandler;

    private FileDownloader downloadHandler;

    /// <summary>
    /// Merge limit handed to every CommandBatch. It is set by Bind.
    /// </summary>
    private int maxCommandLength;

    private System.ComponentModel.IContainer components = null;

    protected System.Windows.Forms.ToolStrip commandStrip;

    private System.Windows.Forms.ToolStripButton uploadButton;

    private System.Windows.Forms.ToolStripButton downloadButton;

    private System.Windows.Forms.ToolStripButton deleteButton;

    private System.Windows.Forms.ToolStripButton newFolderButton;

    private FunctionGrid fileGrid;

    private System.Windows.Forms.ImageList fileIcons;

    private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;

    private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;

    private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn3;

    private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn4;

    private TreeColumn nameColumn;

    private System.Windows.Forms.DataGridViewTextBoxColumn dateColumn;

    private System.Windows.Forms.DataGridViewTextBoxColumn sizeColumn;

    private System.Windows.Forms.DataGridViewTextBoxColumn permissionsColumn;

    private System.Windows.Forms.DataGridViewTextBoxColumn detailsColumn;

    private System.Windows.Forms.ContextMenuStrip contextMenu;

    private System.Windows.Forms.ToolStripMenuItem downloadMenuItem;

    public FileManagerControl()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Stores the session, the transfer handlers and the merge limit, then replaces the whole tree
    /// with a fresh listing of "/". A null parent selects the root in ListDirectory.
    /// </summary>
    public void Bind(MessageHandler session, int maxLength, ErrorLineCollection uploader, FileDownloader downloader)
    {
        this.messageHandler = session;
        this.downloadHandler = downloader;
        this.uploadHandler = uploader;
        this.maxCommandLength = maxLength;
        this.fileGrid.Nodes.Clear();
        FileManagerControl.FolderNode root = null;
        this.ListDirectory(root, this.fileGrid.Nodes);
    }

    /// <summary>
    /// Backslashes are escaped first; otherwise the backslashes added in front of quotes, dollar
    /// signs and backticks would be doubled again. Example: a"b$c becomes a\"b\$c, ready for use
    /// inside the double quotes of the command formats.
    /// </summary>
    private static string EscapeShellArgument(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
    }

    /// <summary>
    /// Queues one ls -l -a for the folder, or for "/" when parent is null. OnListingCompleted later
    /// fills the given collection. Returns silently before Bind has set a handler.
    /// </summary>
    protected void ListDirectory(FileManagerControl.FolderNode parent, GridNode.GridNodeCollection nodes)
    {
        if (this.messageHandler == null)
        {
            return;
        }
        FileManagerControl.ListingBatch batch = new FileManagerControl.ListingBatch(this, this.messageHandler, new FileManagerControl.CommandCallback(this.OnListingCompleted), parent, nodes, this.maxCommandLength);
        try
        {
            if (batch.ParentNode == null)
            {
                batch.AddCommand(string.Format(ListCommandFormat, "/"));
            }
            else
            {
                batch.AddCommand(string.Format(ListCommandFormat, FileManagerControl.EscapeShellArgument(parent.Info.FullPath)));
            }
            this.worker.Enqueue(new System.Threading.ThreadStart(batch.Run));
        }
        catch (System.Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(ex.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
        }
    }

    /// <summary>
    /// Queues mkdir for the escaped path. The nodes are the parents that OnModificationCompleted
    /// relists afterwards.
    /// </summary>
    protected void CreateFolder(string path, System.Collections.Generic.List<FileManagerControl.FolderNode> nodes)
    {
        if (this.messageHandler == null)
        {
            return;
        }
        FileManagerControl.NodeBatch batch = new FileManagerControl.NodeBatch(this, this.messageHandler, new FileManagerControl.CommandCallback(this.OnModificationCompleted), nodes, this.maxCommandLength);
        try
        {
            batch.AddCommand(string.Format(MakeDirCommandFormat, FileManagerControl.EscapeShellArgument(path)));
            this.worker.Enqueue(new System.Threading.ThreadStart(batch.Run));
        }
        catch (System.Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(ex.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
        }
    }

    /// <summary>
    /// Adds one rm -r -f per path. AddCommand may merge several of them into a single shell line.
    /// The parent nodes are relisted once the batch completes.
    /// </summary>
    protected void DeleteItems(System.Collections.Generic.List<string> paths, System.Collections.Generic.List<FileManagerControl.FolderNode> nodes)
    {
        if (this.messageHandler == null)
        {
            return;
        }
        FileManagerControl.NodeBatch batch = new FileManagerControl.NodeBatch(this, this.messageHandler, new FileManagerControl.CommandCallback(this.OnModificationCompleted), nodes, this.maxCommandLength);
        try
        {
            for (int i = 0; i < paths.Count; i++)
            {
                string text = string.Format(DeleteCommandFormat, FileManagerControl.EscapeShellArgument(paths[i]));
                batch.AddCommand(text);
            }
            this.worker.Enqueue(new System.Threading.ThreadStart(batch.Run));
        }
        catch (System.Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(ex.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
        }
    }

    /// <summary>
    /// Queues ls -F for each node, in list order. OnProbeCompleted relies on that order to match
    /// each output block to Nodes[i].
    /// </summary>
    protected void ProbeNodes(System.Collections.Generic.List<FileManagerControl.FolderNode> nodes)
    {
        if (this.messageHandler == null)
        {
            return;
        }
        FileManagerControl.NodeBatch batch = new FileManagerControl.NodeBatch(this, this.messageHandler, new FileManagerControl.CommandCallback(this.OnProbeCompleted), nodes, this.maxCommandLength);
        try
        {
            foreach (FileManagerControl.FolderNode current in nodes)
            {
                string command = "ls -F \"" + FileManagerControl.EscapeShellArgument(current.Info.FullPath) + "\"";
                batch.AddCommand(command);
            }
            this.worker.Enqueue(new System.Threading.ThreadStart(batch.Run));
        }
        catch (System.Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(ex.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
        }
    }

    /// <summary>
    /// Takes the last line of each output block and reclassifies the matching node by that line's
    /// second character. A '-' gives RegularFile, 'd' gives Other, and '?' or anything else gives
    /// SymbolicLink. ImageIndex is then updated to match. Blocks whose last line is empty or
    /// shorter than two characters leave their node unchanged. Reported errors are shown, but
    /// processing still continues.
    /// </summary>
    private void OnProbeCompleted(FileManagerControl.CommandBatch batch)
    {
        try
        {
            FileManagerControl.NodeBatch nodeBatch = batch as FileManagerControl.NodeBatch;
            if (nodeBatch == null)
            {
                return;
            }
            string text = batch.GetErrorText();
            if (!string.IsNullOrEmpty(text))
            {
                MessageDialogs.ShowError("Error: " + text, new object[0]);
            }
            System.Collections.Generic.List<System.Collections.Generic.List<string>> list = nodeBatch.GetOutputLines();
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    System.Collections.Generic.List<string> list2 = list[i];
                    if (list2 != null)
                    {
                        string text2 = list2[list2.Count - 1];
                        if (!string.IsNullOrEmpty(text2))
                        {
                            if (text2.Length >= 2)
                            {
                                FileManagerControl.FolderNode node = nodeBatch.Nodes[i];
                                if (node != null)
                                {
                                    char c = text2[1];
                                    if (c != '-')
                                    {
                                        if (c != '?')
                                        {
                                            if (c != 'd')
                                            {
                                                node.Info.Kind = FileManagerControl.FileEntry2.FileKind.SymbolicLink;
                                            }
                                            else
                                            {
                                                node.Info.Kind = FileManagerControl.FileEntry2.FileKind.Other;
                                            }
                                        }
                                        else
                                        {
                                            node.Info.Kind = FileManagerControl.FileEntry2.FileKind.SymbolicLink;
                                        }
                                    }
                                    else
                                    {
                                        node.Info.Kind = FileManagerControl.FileEntry2.FileKind.RegularFile;
                                    }
                                    node.ImageIndex = (int)node.Info.Kind;
                                }
                            }
                        }
                    }
                }
            }
        }
        catch
        {
        }
        finally
        {
            // The sessions are disposed whether or not parsing succeeded. All three completion
            // handlers follow this pattern.
            foreach (ILogSession current in batch.results)
            {
                if (current != null)
                {
                    current.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Any error text is shown and the listing is skipped. Otherwise the first output block, which
    /// is the output of the single ls command, is parsed relative to the parent path and becomes
    /// the children.
    /// </summary>
    private void OnListingCompleted(FileManagerControl.CommandBatch batch)
    {
        try
        {
            FileManagerControl.ListingBatch listingBatch = batch as FileManagerControl.ListingBatch;
            if (listingBatch != null)
            {
                string errors = batch.GetErrorText();
                if (!string.IsNullOrEmpty(errors))
                {
                    MessageDialogs.ShowError("Error: " + errors, new object[0]);
                }
                else
                {
                    System.Collections.Generic.List<System.Collections.Generic.List<string>> list = listingBatch.GetOutputLines();
                    string text = (listingBatch.ParentNode != null) ? listingBatch.ParentNode.Info.FullPath : "/";
                    this.AddChildren(listingBatch.ParentNode, listingBatch.ListingItems, this.ParseListing(text, list[0]));
                    if (list != null)
                    {
                        if (list.Count > 0)
                        {
                            // A first line starting with "opendir failed" is shown as an error
                            // after the children have already been replaced.
                            if (list[0].Count > 0 && list[0][0].StartsWith("opendir failed"))
                            {
                                MessageDialogs.ShowError(list[0][0], new object[0]);
                            }
                        }
                    }
                }
            }
        }
        catch
        {
        }
        finally
        {
            foreach (ILogSession current in batch.results)
            {
                if (current != null)
                {
                    current.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Shows any reported errors, then relists the parent folders stored on the batch, whether or
    /// not an error was shown.
    /// </summary>
    private void OnModificationCompleted(FileManagerControl.CommandBatch batch)
    {
        try
        {
            FileManagerControl.NodeBatch nodeBatch = batch as FileManagerControl.NodeBatch;
            if (nodeBatch != null)
            {
                string text = batch.GetErrorText();
                if (!string.IsNullOrEmpty(text))
                {
                    MessageDialogs.ShowError("Error: " + text, new object[0]);
                }
                this.RefreshNodes(nodeBatch.Nodes);
            }
        }
        catch
        {
        }
        finally
        {
            foreach (ILogSession current in batch.results)
            {
                if (current != null)
                {
                    current.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// A null entry relists the root into the grid's top-level nodes; any other entry relists that
    /// folder's own children. A parent that appears several times, for example when several items
    /// in one folder were deleted, is listed once per appearance.
    /// </summary>
    protected void RefreshNodes(System.Collections.Generic.List<FileManagerControl.FolderNode> nodes)
    {
        if (nodes == null || nodes.Count < 1)
        {
            return;
        }
        try
        {
            foreach (FileManagerControl.FolderNode current in nodes)
            {
                if (current == null)
                {
                    this.ListDirectory(null, this.fileGrid.Nodes);
                }
                else
                {
                    this.ListDirectory(current, current.Nodes);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stable partition: lines starting with "d" come first and all other lines keep their relative
    /// order behind them. Example: "-rw a", "drwx b", "total 8" becomes "drwx b", "-rw a", "total
    /// 8".
    /// </summary>
    protected static System.Collections.Generic.List<string> SortDirectoriesFirst(System.Collections.Generic.List<string> lines)
    {
        System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
        System.Collections.Generic.List<string> list2 = new System.Collections.Generic.List<string>();
        foreach (string current in lines)
        {
            if (current.StartsWith("d"))
            {
                list.Add(current);
            }
            else
            {
                list2.Add(current);
            }
        }
        list.AddRange(list2);
        return list;
    }

    /// <summary>
    /// Clears the collection first, which also removes any "(loading...)" placeholder. FullPath is
    /// rebuilt from the parent: null gives "/name", and a parent "/usr" gives "/usr/bin".
    /// Directories get a placeholder child so the grid can show them as expandable, and expanding
    /// one triggers OnNodeExpanding. Symbolic links are collected and handed to ProbeNodes, even
    /// when there are none.
    /// </summary>
    protected void AddChildren(FileManagerControl.FolderNode parent, GridNode.GridNodeCollection nodes, System.Collections.Generic.List<FileManagerControl.FileEntry2> entries)
    {
        try
        {
            System.Collections.Generic.List<FileManagerControl.FolderNode> list = new System.Collections.Generic.List<FileManagerControl.FolderNode>();
            nodes.Clear();
            if (entries != null)
            {
                foreach (FileManagerControl.FileEntry2 current in entries)
                {
                    current.FullPath = ((parent != null) ? (parent.Info.FullPath + "/") : "/") + current.Name;
                    FileManagerControl.FolderNode node = new FileManagerControl.FolderNode(current)
                    {
                        IsCollapsed = true
                    };
                    if (node.Info.Kind == FileManagerControl.FileEntry2.FileKind.Directory)
                    {
                        node.Nodes.Add(new GridNode("(loading...)"));
                    }
                    nodes.Add(node);
                    if (node.Info.Kind == FileManagerControl.FileEntry2.FileKind.SymbolicLink)
                    {
                        list.Add(node);
                    }
                }
            }
            this.ProbeNodes(list);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sorts directories first, then keeps only lines matched by the shell listing pattern, using
    /// group 1 for the type character, 2 for permissions, 5 for size or device numbers, 6 for the
    /// date and 7 for the name. Block and character devices move the group-5 text into Details and
    /// leave Size empty. For other kinds, Details holds the link target. Returns null when lines or
    /// path is null.
    /// </summary>
    protected System.Collections.Generic.List<FileManagerControl.FileEntry2> ParseListing(string path, System.Collections.Generic.List<string> lines)
    {
        if (lines == null || path == null)
        {
            return null;
        }
        System.Collections.Generic.List<FileManagerControl.FileEntry2> list = new System.Collections.Generic.List<FileManagerControl.FileEntry2>();
        lines = FileManagerControl.SortDirectoriesFirst(lines);
        foreach (string current in lines)
        {
            if (string.IsNullOrEmpty(current))
            {
                continue;
            }
            RegexMatch match = RegularExpressionCollection.Instance.Linux.LSLOutputLine.Match(current);
            if (!match.Success)
            {
                continue;
            }
            FileManagerControl.FileEntry2.FileKind kind;
            switch (match.Groups[1].a)
            {
                case "d":
                    kind = FileManagerControl.FileEntry2.FileKind.Directory;
                    break;
                case "l":
                    kind = FileManagerControl.FileEntry2.FileKind.SymbolicLink;
                    break;
                case "b":
                case "c":
                    kind = FileManagerControl.FileEntry2.FileKind.BlockDevice;
                    break;
                case "p":
                    kind = FileManagerControl.FileEntry2.FileKind.Pipe2;
                    break;
                case "s":
                    kind = FileManagerControl.FileEntry2.FileKind.Socket;
                    break;
                default:
                    kind = FileManagerControl.FileEntry2.FileKind.Unknown;
                    break;
            }
            string permissions = match.Groups[2].a;
            string sizeOrDevice = match.Groups[5].a;
            string date = match.Groups[6].a;
            string fullName = match.Groups[7].a;
            string name = fullName;
            string linkTarget = string.Empty;
            // Splits at the last " -> ". Example: "lib -> /usr/lib" gives the name "lib" and the
            // target "/usr/lib". The empty array passed to TrimEnd trims whitespace.
            int arrowIndex = fullName.LastIndexOf(" -> ");
            if (arrowIndex >= 0)
            {
                name = fullName.Substring(0, arrowIndex).TrimEnd(new char[0]);
                linkTarget = fullName.Substring(arrowIndex + " -> ".Length).Trim();
            }
            list.Add(new FileManagerControl.FileEntry2
            {
                Name = name,
                FullPath = ((path != "/") ? (path + "/") : "/") + name,
                Kind = kind,
                Date = date,
                Size = (kind == FileManagerControl.FileEntry2.FileKind.BlockDevice) ? string.Empty : sizeOrDevice,
                Permissions = permissions,
                Details = ((kind == FileManagerControl.FileEntry2.FileKind.BlockDevice) ? sizeOrDevice : linkTarget)
            });
        }
        return list;
    }

    /// <summary>
    /// Walks from the selected node up to the nearest Directory, including the node itself, and
    /// returns that node's path with folder set to it. With no directory ancestor the result is "/"
    /// and folder stays null, which RefreshNodes treats as the root. Returns null only when nothing
    /// is selected.
    /// </summary>
    protected string GetSelectedFolderPath(out FileManagerControl.FolderNode folder)
    {
        folder = null;
        if (this.fileGrid.SelectedNode == null)
        {
            return null;
        }
        FileManagerControl.FolderNode node = this.fileGrid.SelectedNode as FileManagerControl.FolderNode;
        while (node != null && node.Info.Kind != FileManagerControl.FileEntry2.FileKind.Directory)
        {
            node = (node.Parent as FileManagerControl.FolderNode);
        }
        string result;
        if (node == null)
        {
            result = "/";
        }
        else
        {
            folder = node;
            result = node.Info.FullPath;
        }
        return result;
    }

    /// <summary>
    /// Drops every selected node that has another selected node among its ancestors. Example:
    /// selecting /a and /a/b yields only /a. Entries that are not FolderNode are skipped. Each node
    /// is checked against the whole selection, so the cost grows with the square of the selection
    /// size.
    /// </summary>
    protected System.Collections.Generic.List<FileManagerControl.FolderNode> GetTopLevelSelection(System.Collections.Generic.List<GridNode> selection)
    {
        System.Collections.Generic.List<FileManagerControl.FolderNode> list = new System.Collections.Generic.List<FileManagerControl.FolderNode>();
        if (selection != null)
        {
            foreach (GridNode current in selection)
            {
                FileManagerControl.FolderNode node = current as FileManagerControl.FolderNode;
                if (node != null)
                {
                    bool flag = false;
                    foreach (GridNode current2 in selection)
                    {
                        if (node.IsDescendantOf(current2))
                        {
                            flag = true;
                            break;
                        }
                    }
                    if (!flag)
                    {
                        list.Add(node);
                    }
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Relists the folder each time it expands, replacing the placeholder or any earlier children.
    /// </summary>
    private void OnNodeExpanding(object sender, GridNode gridNode)
    {
        try
        {
            FileManagerControl.FolderNode node = gridNode as FileManagerControl.FolderNode;
            if (node != null)
            {
                this.ListDirectory(node, gridNode.Nodes);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fills the grid's virtual-mode cells from the node's FileEntry2. A size that does not parse
    /// as a long, such as an empty device size, shows as a blank cell.
    /// </summary>
    private void OnCellValueNeeded(object sender, System.Windows.Forms.DataGridViewCellValueEventArgs e)
    {
        FunctionGrid.CellValueArgs args = e as FunctionGrid.CellValueArgs;
        if (args != null && args.Node != null)
        {
            FileManagerControl.FolderNode node = args.Node as FileManagerControl.FolderNode;
            if (node != null)
            {
                if (this.dateColumn.Index == e.ColumnIndex)
                {
                    e.Value = node.Info.Date;
                }
                else if (this.sizeColumn.Index == e.ColumnIndex)
                {
                    e.Value = "";
                    long num;
                    if (!string.IsNullOrEmpty(node.Info.Size) && long.TryParse(node.Info.Size, out num))
                    {
                        e.Value = SizeFormatter.FormatSize(num, true);
                    }
                }
                else if (this.permissionsColumn.Index == e.ColumnIndex)
                {
                    e.Value = node.Info.Permissions;
                }
                else if (this.detailsColumn.Index == e.ColumnIndex)
                {
                    e.Value = node.Info.Details;
                }
            }
        }
    }

    /// <summary>
    /// Uploads into the folder found by GetSelectedFolderPath, keeping the local file name, then
    /// relists that folder. A null folder means the root is relisted.
    /// </summary>
    private void OnUploadClick(object sender, System.EventArgs e)
    {
        if (this.uploadHandler != null)
        {
            FileManagerControl.FolderNode folder;
            string folderPath = this.GetSelectedFolderPath(out folder);
            if (!(folderPath == null))
            {
                System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string fileName = openFileDialog.FileName;
                    try
                    {
                        this.uploadHandler(fileName, folderPath + "/" + System.IO.Path.GetFileName(fileName));
                        System.Collections.Generic.List<FileManagerControl.FolderNode> nodes = new System.Collections.Generic.List<FileManagerControl.FolderNode>();
                        nodes.Add(folder);
                        this.RefreshNodes(nodes);
                    }
                    catch (System.Exception ex)
                    {
                        MessageDialogs.HandleException(ex);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Does nothing unless the focused node is a FolderNode. One top-level item is saved through a
    /// save dialog using the focused node's path. Several top-level items go into a chosen local
    /// folder, each under its own file name.
    /// </summary>
    private void OnDownloadClick(object sender, System.EventArgs e)
    {
        if (this.downloadHandler != null)
        {
            FileManagerControl.FolderNode current;
            if (this.fileGrid.SelectedNode == null)
            {
                current = null;
            }
            else
            {
                current = (this.fileGrid.SelectedNode as FileManagerControl.FolderNode);
            }
            FileManagerControl.FolderNode node = current;
            if (node != null)
            {
                System.Collections.Generic.List<FileManagerControl.FolderNode> list = this.GetTopLevelSelection(this.fileGrid.SelectedNodes);
                try
                {
                    if (list.Count == 1)
                    {
                        string remotePath = node.Info.FullPath;
                        if (remotePath != null)
                        {
                            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
                            saveFileDialog.FileName = PathHelper.GetFileName(remotePath);
                            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                            {
                                string fileName = saveFileDialog.FileName;
                                this.downloadHandler(remotePath, fileName);
                            }
                        }
                    }
                    else if (list.Count > 1)
                    {
                        FolderBrowser browser = new FolderBrowser();
                        if (browser.ShowDialog(true) == System.Windows.Forms.DialogResult.OK)
                        {
                            string targetFolder = browser.CurrentPath;
                            foreach (FileManagerControl.FolderNode item in list)
                            {
                                string itemPath = item.Info.FullPath;
                                if (itemPath != null)
                                {
                                    this.downloadHandler(itemPath, System.IO.Path.Combine(targetFolder, PathHelper.GetFileName(itemPath)));
                                }
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    MessageDialogs.HandleException(ex);
                }
            }
        }
    }

    /// <summary>
    /// Sends the full path of each selected FolderNode and records its parent for the refresh. A
    /// top-level item has no FolderNode parent, so null is recorded and the root is relisted.
    /// </summary>
    private void OnDeleteClick(object sender, System.EventArgs e)
    {
        System.Collections.Generic.List<GridNode> selection = this.fileGrid.SelectedNodes;
        if (selection.Count >= 0)
        {
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<FileManagerControl.FolderNode> list2 = new System.Collections.Generic.List<FileManagerControl.FolderNode>();
            foreach (GridNode current in selection)
            {
                FileManagerControl.FolderNode node = current as FileManagerControl.FolderNode;
                if (node != null)
                {
                    list.Add(node.Info.FullPath);
                    list2.Add(node.Parent as FileManagerControl.FolderNode);
                }
            }
            if (list.Count > 0 && list2.Count > 0)
            {
                this.DeleteItems(list, list2);
            }
        }
    }

    /// <summary>
    /// Creates the folder under the path from GetSelectedFolderPath, then relists that parent. The
    /// dialog's TextValidating hook runs the slash check on the entered name.
    /// </summary>
    private void OnNewFolderClick(object sender, System.EventArgs e)
    {
        FileManagerControl.FolderNode parentNode;
        string parentPath = this.GetSelectedFolderPath(out parentNode);
        if (!(parentPath == null))
        {
            TextInputDialog dialog = new TextInputDialog();
            dialog.Text = "New Folder Name";
            dialog.Prompt = "New folder name:";
            dialog.InputText = "NewFolder";
            TextInputDialog.ValidationDelegate handler;
            if ((handler = FileManagerControl.FolderNameValidator.ValidationHandler) == null)
            {
                handler = (FileManagerControl.FolderNameValidator.ValidationHandler = new TextInputDialog.ValidationDelegate(FileManagerControl.FolderNameValidator.Instance.ValidateFolderName));
            }
            dialog.TextValidating += handler;
            if (dialog.ShowModal() == System.Windows.Forms.DialogResult.OK)
            {
                System.Collections.Generic.List<FileManagerControl.FolderNode> nodes = new System.Collections.Generic.List<FileManagerControl.FolderNode>();
                nodes.Add(parentNode);
                this.CreateFolder(parentPath + "/" + dialog.InputText, nodes);
            }
        }
    }

    /// <summary>
    /// Download and delete need at least one selected row. Upload and new folder need exactly one,
    /// because they act on a single target folder.
    /// </summary>
    private void OnSelectionChanged(object sender, System.EventArgs e)
    {
        this.downloadButton.Enabled = (this.deleteButton.Enabled = (this.fileGrid.SelectedRows.Count != 0));
        this.newFolderButton.Enabled = (this.uploadButton.Enabled = (this.fileGrid.SelectedRows.Count == 1));
    }

    private void OnDownloadMenuClick(object sender, System.EventArgs e)
    {
        this.OnDownloadClick(sender, e);
    }

    /// <summary>
    /// Disposes the designer container, which owns the image list and the context menu.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && this.components != null)
        {
            this.components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The image list keys are set in the same order as the FileKind values, so a node's ImageIndex
    /// selects its icon by position: 0 for Directory through 7 for SymbolicLink.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager componentResourceManager = new System.ComponentModel.ComponentResourceManager(typeof(FileManagerControl));
        this.commandStrip = new System.Windows.Forms.ToolStrip();
        this.uploadButton = new System.Windows.Forms.ToolStripButton();
        this.downloadButton = new System.Windows.Forms.ToolStripButton();
        this.deleteButton = new System.Windows.Forms.ToolStripButton();
        this.newFolderButton = new System.Windows.Forms.ToolStripButton();
        this.fileIcons = new System.Windows.Forms.ImageList(this.components);
        this.fileGrid = new FunctionGrid();
        this.nameColumn = new TreeColumn();
        this.dateColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.sizeColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.permissionsColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.detailsColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
        this.downloadMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.dataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.dataGridViewTextBoxColumn2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.dataGridViewTextBoxColumn3 = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.dataGridViewTextBoxColumn4 = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.commandStrip.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.fileGrid).BeginInit();
        this.contextMenu.SuspendLayout();
        base.SuspendLayout();
        this.commandStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[]
        {
            this.uploadButton,
            this.downloadButton,
            this.deleteButton,
            this.newFolderButton
        });
        this.commandStrip.Location = new System.Drawing.Point(0, 0);
        this.commandStrip.Name = "toolStrip1";
        this.commandStrip.Size = new System.Drawing.Size(544, 25);
        this.commandStrip.TabIndex = 0;
        this.commandStrip.Text = "toolStrip1";
        this.uploadButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.uploadButton.Image = (System.Drawing.Image)componentResourceManager.GetObject("tsbtnUploadFile.Image");
        this.uploadButton.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.uploadButton.Name = "tsbtnUploadFile";
        this.uploadButton.Size = new System.Drawing.Size(23, 22);
        this.uploadButton.Text = "Upload File";
        this.uploadButton.Click += new System.EventHandler(this.OnUploadClick);
        this.downloadButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.downloadButton.Image = (System.Drawing.Image)componentResourceManager.GetObject("tsbtnDownloadFile.Image");
        this.downloadButton.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.downloadButton.Name = "tsbtnDownloadFile";
        this.downloadButton.Size = new System.Drawing.Size(23, 22);
        this.downloadButton.Text = "Download File(s)";
        this.downloadButton.Click += new System.EventHandler(this.OnDownloadClick);
        this.deleteButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.deleteButton.Image = (System.Drawing.Image)componentResourceManager.GetObject("tsbtnDelete.Image");
        this.deleteButton.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.deleteButton.Name = "tsbtnDelete";
        this.deleteButton.Size = new System.Drawing.Size(23, 22);
        this.deleteButton.Text = "Delete";
        this.deleteButton.Click += new System.EventHandler(this.OnDeleteClick);
        this.newFolderButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.newFolderButton.Image = (System.Drawing.Image)componentResourceManager.GetObject("tsbtnNewFolder.Image");
        this.newFolderButton.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.newFolderButton.Name = "tsbtnNewFolder";
        this.newFolderButton.Size = new System.Drawing.Size(23, 22);
        this.newFolderButton.Text = "New Folder";
        this.newFolderButton.Click += new System.EventHandler(this.OnNewFolderClick);
        this.fileIcons.ImageStream = (System.Windows.Forms.ImageListStreamer)componentResourceManager.GetObject("ilFileSmallIcons.ImageStream");
        this.fileIcons.TransparentColor = System.Drawing.Color.Transparent;
        this.fileIcons.Images.SetKeyName(0, "FolderOpen_16x16_72.png");
        this.fileIcons.Images.SetKeyName(1, "DocumentHS.png");
        this.fileIcons.Images.SetKeyName(2, "folder_open_symbolic_link_shortcut.png");
        this.fileIcons.Images.SetKeyName(3, "file_symbolic_link_shortcut.png");
        this.fileIcons.Images.SetKeyName(4, "device_generic.png");
        this.fileIcons.Images.SetKeyName(5, "pipe.png");
        this.fileIcons.Images.SetKeyName(6, "socket.png");
        this.fileIcons.Images.SetKeyName(7, "unknown_symbolic_link_shortcut.png");
        this.fileGrid.AllowUserToAddRows = false;
        this.fileGrid.AllowUserToDeleteRows = false;
        this.fileGrid.AllowUserToResizeRows = false;
        this.fileGrid.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
        this.fileGrid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
        this.fileGrid.BackgroundColor = System.Drawing.SystemColors.Window;
        this.fileGrid.BorderStyle = System.Windows.Forms.BorderStyle.None;
        this.fileGrid.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
        this.fileGrid.ColumnHeadersHeight = 20;
        this.fileGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        this.fileGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[]
        {
            this.nameColumn,
            this.dateColumn,
            this.sizeColumn,
            this.permissionsColumn,
            this.detailsColumn
        });
        this.fileGrid.ContextMenuStrip = this.contextMenu;
        this.fileGrid.EnableHeadersVisualStyles = false;
        this.fileGrid.Location = new System.Drawing.Point(3, 28);
        this.fileGrid.Name = "dataGridTreeView1";
        this.fileGrid.RowHeadersVisible = false;
        this.fileGrid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        this.fileGrid.Size = new System.Drawing.Size(538, 242);
        this.fileGrid.TabIndex = 1;
        this.fileGrid.VirtualMode = true;
        this.fileGrid.NodeExpanding += new FunctionGrid.NodeActivatedHandler(this.OnNodeExpanding);
        this.fileGrid.CellValueNeeded += new System.Windows.Forms.DataGridViewCellValueEventHandler(this.OnCellValueNeeded);
        this.fileGrid.SelectionChanged += new System.EventHandler(this.OnSelectionChanged);
        this.nameColumn.FillWeight = 300f;
        this.nameColumn.HeaderText = "Name";
        this.nameColumn.DefaultNodeImageIndex = 0;
        this.nameColumn.ImageList = this.fileIcons;
        this.nameColumn.Name = "clmnName";
        this.nameColumn.ShowLines = false;
        this.nameColumn.ReadOnly = true;
        this.nameColumn.ShowPlusMinus = true;
        this.nameColumn.ShowRootLines = true;
        this.nameColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
        this.dateColumn.HeaderText = "Date modified";
        this.dateColumn.Name = "clmnDate";
        this.dateColumn.ReadOnly = true;
        this.dateColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
        this.sizeColumn.HeaderText = "Size";
        this.sizeColumn.Name = "clmnSize";
        this.sizeColumn.ReadOnly = true;
        this.sizeColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
        this.permissionsColumn.HeaderText = "Permissions";
        this.permissionsColumn.Name = "clmnPermissions";
        this.permissionsColumn.ReadOnly = true;
        this.permissionsColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
        this.detailsColumn.HeaderText = "Details";
        this.detailsColumn.Name = "clmnDetails";
        this.detailsColumn.ReadOnly = true;
        this.detailsColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
        this.contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[]
        {
            this.downloadMenuItem
        });
        this.contextMenu.Name = "contextMenuStrip1";
        this.contextMenu.Size = new System.Drawing.Size(156, 48);
        this.downloadMenuItem.Image = (System.Drawing.Image)componentResourceManager.GetObject("downloadToolStripMenuItem.Image");
        this.downloadMenuItem.Name = "downloadToolStripMenuItem";
        this.downloadMenuItem.Size = new System.Drawing.Size(155, 22);
        this.downloadMenuItem.Text = "Download item";
        this.downloadMenuItem.Click += new System.EventHandler(this.OnDownloadMenuClick);
        this.dataGridViewTextBoxColumn1.HeaderText = "Date modified";
        this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
        this.dataGridViewTextBoxColumn1.ReadOnly = true;
        this.dataGridViewTextBoxColumn1.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
        this.dataGridViewTextBoxColumn1.Width = 89;
        this.dataGridViewTextBoxColumn2.HeaderText = "Size";
        this.dataGridViewTextBoxColumn2.Name = "dataGridViewTextBoxColumn2";
        this.dataGridViewTextBoxColumn2.ReadOnly = true;
        this.dataGridViewTextBoxColumn2.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
        this.dataGridViewTextBoxColumn2.Width = 90;
        this.dataGridViewTextBoxColumn3.HeaderText = "Permissions";
        this.dataGridViewTextBoxColumn3.Name = "dataGridViewTextBoxColumn3";
        this.dataGridViewTextBoxColumn3.ReadOnly = true;
        this.dataGridViewTextBoxColumn3.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
        this.dataGridViewTextBoxColumn3.Width = 89;
        this.dataGridViewTextBoxColumn4.HeaderText = "Link";
        this.dataGridViewTextBoxColumn4.Name = "dataGridViewTextBoxColumn4";
        this.dataGridViewTextBoxColumn4.ReadOnly = true;
        this.dataGridViewTextBoxColumn4.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
        this.dataGridViewTextBoxColumn4.Width = 77;
        base.Controls.Add(this.fileGrid);
        base.Controls.Add(this.commandStrip);
        base.Name = "FileManagerControl";
        base.Size = new System.Drawing.Size(544, 273);
        this.commandStrip.ResumeLayout(false);
        this.commandStrip.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.fileGrid).EndInit();
        this.contextMenu.ResumeLayout(false);
        base.ResumeLayout(false);
        base.PerformLayout();
    }
}
