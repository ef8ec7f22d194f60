/*
 * Draws a folder mapping as two chains of labelled nodes: one for the local machine and one for
 * the remote host. Each chain is a host node followed by one node per path component, and the two
 * mapped folders are highlighted and joined by an arrow labelled with the transfer method.
 * ShowMappingPair and ShowMappingPaths rebuild both chains with Visualize and VisualizeFolder, pin
 * the remote chain to an edge with CalculateLastItemsPosition, align the mapped nodes in
 * VisualizeConnection and then invalidate. OnPaint only reads the stored nodes. In the row layout
 * each chain is a single row; otherwise each component sits on its own indented row.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.WPF.Wizards;

public partial class FolderMappingVisualizer2 : DpiAwareUserControl
{
	/// <summary>
	/// Each value except None is an index into imageList1. None (-1) means the node is drawn with
	/// no icon and without the icon's width. Separator (10) follows the ten images named in the
	/// designer, the slot the constructor's Add fills when the stream holds just those ten.
	/// </summary>
	enum NodeIcon
	{
		None = -1,
		OpenFolder,
		Computer,
		NetworkDrive,
		Folder,
		RemoteFolder,
		Linux,
		SharedFolder,
		VirtualLink,
		DownArrow,
		Question,
		Separator,
	};

	/// <summary>Defines what folder a specified folder is mapped to.</summary>
	public enum MappingKind
	{
		Unknown,
		/// <summary>Files are copied via SCP.</summary>
		Scp,
		/// <summary>Files are transferred via SSH.</summary>
		Ssh,
		/// <summary>Files are copied to/from build server.</summary>
		BuildServerCopy,
		/// <summary>SMB/CIFS mapping.</summary>
		Smb,
		/// <summary>
		/// Drawn like Smb, but ShowMappingPair gives the mapped nodes network-drive and
		/// plain-folder icons.
		/// </summary>
		SmbShare,
		/// <summary>Manually specified mapping.</summary>
		ManualMapping,
	};


	/// <summary>
	/// Heads of the two singly linked chains; embeddedHead is the remote side. Null means nothing
	/// is drawn for that side.
	/// </summary>
	private MappingNode localHead, embeddedHead;
	/// <summary>
	/// The node pair that OnPaint fills and joins with the arrow. It is cleared at the start of
	/// every Show call.
	/// </summary>
	private HighlightPair highlight;
	/// <summary>
	/// Set in OnHandleCreated. The vertical margin is the row step between path components and the
	/// line height is the per-row indent; both are zero in the row layout.
	/// </summary>
	private int embeddedHorizontalMargin, embeddedVerticalMargin;
	private int embeddedLineHeight;
	private Color mappingLineColor;

	/// <summary>
	/// True keeps each chain on one row, with the local chain on top and the remote chain pinned to
	/// the bottom. False stacks components in indented rows, with the remote chain pinned to the
	/// right.
	/// </summary>
	private bool m_VertLayout = true;
	/// <summary>
	/// Label of the remote head node. It is read when a Show method builds the chain, so a change
	/// shows only after the next Show call.
	/// </summary>
	public string RemoteHostName = "(remote computer)";
	
	/// <summary>
	/// Creates a new folder mapping visualizer.
	/// </summary>
	public FolderMappingVisualizer2()
	{
		InitializeComponent();
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		// The loaded icon, or a blank 16x16 bitmap when none is returned, is appended after the
		// designer images, so the indices that NodeIcon relies on stay filled.
		var computerIconNotInReportsPath = DebugLayoutVisualizer.LoadVisualStudioIcon(16);
		imageList1.Images.Add(computerIconNotInReportsPath != null ? computerIconNotInReportsPath : new Bitmap(16, 16));
	}

	/// <summary> Converts the mapping kind to a user-readable name.</summary>
	/// <param name="method">Mapping kind to convert.</param>
	/// <returns>Human-readable name.</returns>
	private static String MethodToUserReadableName(MappingKind method)
	{
		// Unknown falls through to an empty label, and both SMB kinds share one label.
		switch (method) {
			case MappingKind.BuildServerCopy:
				return "Build server file copy";
			case MappingKind.Scp:
				return "SCP";
			case MappingKind.Ssh:
				return "SSH";
			case MappingKind.ManualMapping:
				return "(manual mapping)";
			case MappingKind.Smb:
			case MappingKind.SmbShare:
				return "SMB";
			default:
				return "";
		}
	}

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		// The height of "M" in the control font sets the metrics. Example: a 13 px font with 16 px
		// icons gives an 18 px row step in the stacked layout.
		using (Graphics graphics = Graphics.FromHwnd(Handle)) {
			SizeF sizeForEmbeddedHead = graphics.MeasureString("M", this.Font);
			embeddedHorizontalMargin = (int)sizeForEmbeddedHead.Height + 1;
			if (m_VertLayout)
            {
                // A zero vertical margin keeps every path component on the host node's row.
                embeddedLineHeight = 0;
			    embeddedVerticalMargin = 0;
            } else
            {
			    embeddedVerticalMargin = Math.Max((int)sizeForEmbeddedHead.Height, imageList1.ImageSize.Height) + 2;
			    embeddedLineHeight = embeddedVerticalMargin;
            }
		}
	}

	/// <summary>
	/// Displays mapping of the project files
	/// </summary>
	/// <param name="localReference">Local directory.</param>
	/// <param name="remoteReference">Remote directory the local one is mapped to.</param>
	/// <param name="remoteSuffix">Subdirectory appended to both sides of the mapping.</param>
	/// <param name="method">How the remote folder is mapped to the local one.</param>
	public void ShowMappingPair (string localReference, string remoteReference, string remoteSuffix, MappingKind method)
	{
		// Clearing first means an early return or an exception leaves no stale nodes to paint.
		localHead = embeddedHead = null;
		highlight = null;

		if (localReference == null || remoteReference == null || remoteSuffix == null)
			return;

		try {
			using (Graphics graphics = Graphics.FromHwnd(Handle))
			{
				MappingNode localDescriptor = null, embeddedDescriptor = null;
				int maxBottomPos = 0;

				// The local chain starts with a computer node named after this machine.
				// VisualizeFolder appends the components and returns the last one, or the head
				// itself when the path has no non-empty component.
				localHead = Visualize(graphics, new Point(Margin.Top, Margin.Left), Environment.MachineName, NodeIcon.Computer);

				localDescriptor = VisualizeFolder(graphics, localHead, localReference, true);

				embeddedHead = Visualize(graphics, new Point(Margin.Top, Margin.Left), RemoteHostName, NodeIcon.Linux);
				// The remote path keeps its final folder icon. CalculateLastItemsPosition then
				// moves the whole remote chain to its pinned edge before the two chains are
				// aligned.
				embeddedDescriptor = VisualizeFolder(graphics, embeddedHead, remoteReference, false, false);
				CalculateLastItemsPosition();


				// SMB kinds replace the final-folder icons on the two mapped nodes; other kinds
				// keep them.
				switch (method) {
				case MappingKind.Smb:
					localDescriptor.Icon = NodeIcon.SharedFolder;
					embeddedDescriptor.Icon = NodeIcon.RemoteFolder;
					break;

				case MappingKind.SmbShare:
					localDescriptor.Icon = NodeIcon.NetworkDrive;
					embeddedDescriptor.Icon = NodeIcon.Folder;
					break;
				}

				// Aligning before the suffix is appended means the suffix nodes are laid out from
				// already shifted positions, so both suffix runs line up as well. The highlight
				// stays on the mapped folders.
				VisualizeConnection(localDescriptor, embeddedDescriptor, method);

				if (remoteSuffix != "") {
					localDescriptor = VisualizeFolder(graphics, localDescriptor, remoteSuffix, true, true);
					embeddedDescriptor = VisualizeFolder(graphics, embeddedDescriptor, remoteSuffix, false, true);
				}

				maxBottomPos = Math.Max(maxBottomPos, localDescriptor.Bounds.Bottom);
				maxBottomPos = Math.Max(maxBottomPos, embeddedDescriptor.Bounds.Bottom);

				if (!m_VertLayout) {
					// Only the stacked layout scrolls. The height covers the lowest node plus the
					// vertical margins.
					AutoScrollMinSize = new System.Drawing.Size(0, maxBottomPos + this.Margin.Vertical);
					
					if (AutoScrollMinSize.Height > Height)
						AutoScrollOffset = new Point(0, AutoScrollMinSize.Height - Height);
				}
			}
		} catch {
			// Any failure during measuring or layout leaves both chains empty, so OnPaint draws
			// nothing rather than a half-built mapping.
			localHead = embeddedHead = null;
		}

		Invalidate();
	}

	/// <summary>
	/// Displays the local and the remote path, each of which may be omitted.
	/// </summary>
	/// <param name="localPath">Local directory or null.</param>
	/// <param name="remotePath">Remote directory or null.</param>
	/// <param name="method">How the remote folder is mapped to the local one.</param>
	public void ShowMappingPaths(string localPath, string remotePath, MappingKind method)
	{
		localHead = embeddedHead = null;
		highlight = null;

		try {
			using (Graphics graphics = Graphics.FromHwnd(Handle))
			{
				MappingNode localDescriptor = null, embeddedDescriptor = null;
				int maxBottomPos = 0;

				if (localPath != null) {
					localHead = Visualize(graphics, new Point(Margin.Top, Margin.Left), Environment.MachineName, NodeIcon.Computer);
					// The local path gets no final folder icon. For SSH, every local component
					// carries the Separator icon instead.
					localDescriptor = VisualizeFolder(graphics, localHead, localPath, true, true, method == MappingKind.Ssh);
					maxBottomPos = Math.Max(maxBottomPos, localDescriptor.Bounds.Bottom);
				}

				if (remotePath != null) {
					embeddedHead = Visualize(graphics, new Point(Margin.Top, Margin.Left), RemoteHostName, NodeIcon.Linux);
					embeddedDescriptor = VisualizeFolder(graphics, embeddedHead, remotePath, false);
					CalculateLastItemsPosition();
					maxBottomPos = Math.Max(maxBottomPos, embeddedDescriptor.Bounds.Bottom);
				}

				// A connection and a highlight are added only when both sides exist; either side
				// alone is drawn unlinked.
				if (localDescriptor != null && embeddedDescriptor != null) {
					VisualizeConnection(localDescriptor, embeddedDescriptor, method);
					maxBottomPos = Math.Max(maxBottomPos, localDescriptor.Bounds.Bottom);
					maxBottomPos = Math.Max(maxBottomPos, embeddedDescriptor.Bounds.Bottom);
				}

				if (!m_VertLayout) {
					AutoScrollMinSize = new System.Drawing.Size(0, maxBottomPos + this.Margin.Vertical);

					if (AutoScrollMinSize.Height > Height)
						AutoScrollOffset = new Point(0, AutoScrollMinSize.Height - Height);
				}
			}
		} catch {
			localHead = embeddedHead = null;
		}

		Invalidate();
	}

	/// <summary>
	/// Shifts whichever chain has its mapped node further left (or higher) so both mapped nodes
	/// line up. Everything after the head node moves, while the host nodes stay put.
	/// </summary>
	private void VisualizeConnection(MappingNode localDescriptor, MappingNode embeddedDescriptor, MappingKind method)
	{
		if (localDescriptor == null || embeddedDescriptor == null)
			return;

		if (m_VertLayout) {

			// Example: the local node at left 120 and the remote node at 200 give 80, so the local
			// components move 80 px right. A negative difference moves the remote components
			// instead.
			int embeddedHorizDiff = embeddedDescriptor.Bounds.Left - localDescriptor.Bounds.Left;
			if (embeddedHorizDiff > 0)
				RepositionTree(localHead.Next, embeddedHorizDiff, 0);
			else
				RepositionTree(embeddedHead.Next, -embeddedHorizDiff, 0);
		} else {
			// Depth counts nodes from the head, so the shallower chain moves down one row step per
			// level. Example: depths 2 and 4 move the local components two rows down.
			int embeddedVertDiff = embeddedDescriptor.Depth - localDescriptor.Depth;

			if (embeddedVertDiff > 0)
				RepositionTree(localHead.Next, 0, embeddedVerticalMargin * embeddedVertDiff);
			else if (embeddedVertDiff < 0)
				RepositionTree(embeddedHead.Next, 0, -embeddedVerticalMargin * embeddedVertDiff);
		}
		
		// Stored even when no shift was needed; OnPaint uses it for both the fill and the arrow.
		highlight = new HighlightPair { From = localDescriptor, To = embeddedDescriptor, Kind = method };
	}

	/// <summary>
	/// Pins the remote chain to the right edge in the stacked layout and to the bottom edge in the
	/// row layout. It runs after building and on every resize.
	/// </summary>
	private void CalculateLastItemsPosition() 
	{
		if (embeddedHead == null)
			return;

		if (!m_VertLayout) {
			int maxRight = 0;
			for (MappingNode node = embeddedHead; node != null; node = node.Next)
				maxRight = Math.Max(maxRight, node.Bounds.Right);

			// Example: width 577, right margin 3 and a chain spanning 3 to 203 give left 374, so
			// the widest node ends at the margin.
			int left = Width - Margin.Right - (maxRight - embeddedHead.Bounds.Left);
			RepositionTree(embeddedHead, left - embeddedHead.Bounds.Left, 0);
			return;
		}

		// Every node in the row layout shares the head's row, so placing the head places the
		// chain. Example: height 168, bottom margin 3 and a head 16 px high give top 149.
		int top = Height - Margin.Bottom - embeddedHead.Bounds.Height;
		// Moves the chain so its top lands at the computed top: shift = top - Top.
		RepositionTree(embeddedHead, 0, top - embeddedHead.Bounds.Top);
	}


	/// <summary>
	/// Colour filled behind both highlighted nodes; setting it repaints.
	/// </summary>
	public Color HighlightBrush
	{
		get
		{
			return mappingLineColor;
		}
		set
		{
			mappingLineColor = value;
			Invalidate();
		}
	}


	protected override void  OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		// Nodes are stored in unscrolled coordinates. Translating by the scroll position, which is
		// negative once scrolled, maps them into the visible area.
		e.Graphics.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);

		// Fills come first so the icons and labels are drawn over them.
		if (highlight != null && highlight.From != null && highlight.To != null) {
			using (SolidBrush brush = new SolidBrush(mappingLineColor)) {
				e.Graphics.FillRectangle(brush, highlight.From.Bounds);
				e.Graphics.FillRectangle(brush, highlight.To.Bounds);
			}
		}

		using (Pen pen = new Pen(Color.Black, 1))
		{
			pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
			DrawChain(e.Graphics, localHead, pen, false);
			// Passing true makes DrawChain put "/" between remote components; the local chain gets
			// "\".
			DrawChain(e.Graphics, embeddedHead, pen, true);
		}

		if (highlight != null && highlight.From != null && highlight.To != null) {
			SizeF size = e.Graphics.MeasureString("M", Font);
			int fontHeightWithMargin = (int)(size.Height * 1.2);

			using (Pen pen = new Pen(Color.Black, 3))
			{
				int arrowMargin;
				Size iconSize;

				// Row layout: a thick line runs from just below the source icon's centre to just
				// above the target icon's centre, with a label node on its midpoint.
				if (m_VertLayout) {
					arrowMargin = 3;
					iconSize = imageList1.ImageSize;
					int iconSizeX = iconSize.Width;

					Point src = new Point(highlight.From.Bounds.Left + iconSizeX / 2, highlight.From.Bounds.Bottom + arrowMargin);
					Point dst = new Point(highlight.To.Bounds.Left + iconSizeX / 2, highlight.To.Bounds.Top - arrowMargin);

					e.Graphics.DrawLine(pen, src, dst);

					Point labelCenter = new Point((src.X + dst.X) / 2, (src.Y + dst.Y) / 2);
									
					MappingNode labelDescriptor = Visualize(e.Graphics, labelCenter, MethodToUserReadableName(highlight.Kind), MethodToImage(highlight.Kind));
                    // Shifting by half the icon width and half the node height centres the label's
                    // icon on the line.
                    labelDescriptor.Bounds.Offset(-imageList1.ImageSize.Width / 2, -labelDescriptor.Bounds.Height / 2);

					using (SolidBrush brush = new SolidBrush(BackColor))
					{
						Rectangle backgroundRect = new Rectangle(labelDescriptor.Bounds.Location, labelDescriptor.Bounds.Size);
						int extraMargin = 2;
						// Inflating by 4 on each side grows the box 8 px in each direction.
						// Filling it with the background erases the arrow under the label.
						backgroundRect.Inflate(extraMargin * 2, extraMargin * 2);
						e.Graphics.FillRectangle(brush, backgroundRect);
					}	

					// The label node has no Next, so DrawChain draws only its icon and text and
					// never uses the transparent pen.
					DrawChain(e.Graphics, labelDescriptor, Pens.Transparent, false);
				} else {
					StringFormat sf = new StringFormat(StringFormat.GenericDefault);
					sf.Alignment = StringAlignment.Center;

					Point arrowSrc = new Point(highlight.From.Bounds.Right + 1, highlight.From.Bounds.Top + highlight.From.Bounds.Height / 2);
					// Stacked layout: the arrow ends one indent plus 2 px left of the target node,
					// at its mid-height. The label sits 1.2 font heights above the midpoint.
					int targetIconLeft = highlight.To.Bounds.Left - 2 - embeddedLineHeight;
					iconSize = imageList1.ImageSize;
					Point arrowDst = new Point(targetIconLeft + iconSize.Width / 2, highlight.To.Bounds.Top + highlight.To.Bounds.Height / 2);
					e.Graphics.DrawLine(pen, arrowSrc, arrowDst);

					string s = MethodToUserReadableName(highlight.Kind);
					e.Graphics.DrawString(s, Font, Brushes.Black, (arrowSrc.X + arrowDst.X) / 2, (arrowSrc.Y + arrowDst.Y) / 2 - fontHeightWithMargin, sf);
				}
			}
		}

		e.Graphics.ResetTransform();
	}

	/// <summary>
	/// Unknown and ManualMapping fall through to the question-mark icon.
	/// </summary>
	private static NodeIcon MethodToImage(MappingKind method)
	{
		switch (method) {
			case MappingKind.Scp:
			case MappingKind.Ssh:
			case MappingKind.BuildServerCopy:
				return NodeIcon.DownArrow;
			case MappingKind.Smb:
			case MappingKind.SmbShare:
				return NodeIcon.VirtualLink;
			default:
				return NodeIcon.Question;
		}
	}

	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		// Re-pinning keeps the remote chain on its edge. The alignment shift works on the other
		// axis, so it survives the move.
		CalculateLastItemsPosition();
		Invalidate();
	}

	protected override void OnScroll(ScrollEventArgs se)
	{
		base.OnScroll(se);
		// Repaints so the translated drawing follows the new scroll position.
		Invalidate();
	}

	/// <summary>
	/// One drawn node. Bounds covers the icon, a 2 px gap and the text, and IconOffset and
	/// TextOffset are relative to its top-left corner.
	/// </summary>
	class MappingNode 
    {
		public string Label;
		public NodeIcon Icon;
		/// <summary>
		/// Bounds is a field, not a property, so calling Offset on it moves the stored rectangle in
		/// place.
		/// </summary>
		public Rectangle Bounds;
		public Point IconOffset;
		public Point TextOffset;
		/// <summary>
		/// Zero for a head node; each appended component is one more than its predecessor.
		/// </summary>
		public int Depth;
		public MappingNode Next;
	};

	class HighlightPair
	{
		public MappingNode From;
		public MappingNode To;
		public MappingKind Kind;
	};

	/// <summary>
	/// Builds an unlinked node at pos, sized to its text plus the icon. The height never drops
	/// below the icon height, so text-only and icon nodes share row heights. Example: 13 px text
	/// with a 16 px icon gives height 16 and a text offset of 1.
	/// </summary>
	private MappingNode Visualize(Graphics graphics, Point pos, string value, NodeIcon icon)
	{
		MappingNode result = new MappingNode();
		result.Label = value;
		result.Icon = icon;

		Size size = Size.Ceiling(graphics.MeasureString(value, Font));
		
		if (icon == NodeIcon.None)
		{
			result.Bounds = new Rectangle(pos.X, pos.Y, size.Width, Math.Max(size.Height, imageList1.ImageSize.Height));
			result.TextOffset = new Point(0, (result.Bounds.Height - size.Height) / 2);
		}
		else
		{
			result.Bounds = new Rectangle(pos.X, pos.Y, size.Width + imageList1.ImageSize.Width + 2, Math.Max(size.Height, imageList1.ImageSize.Height));
			result.IconOffset = new Point(0, (result.Bounds.Height - imageList1.ImageSize.Height) / 2);
			result.TextOffset = new Point(imageList1.ImageSize.Width + 2, (result.Bounds.Height - size.Height) / 2);
		}

		return result;
	}

	/// <summary>
	/// Moves the given node and every node after it; nodes before it are untouched.
	/// </summary>
	private static void RepositionTree(MappingNode head, int deltaX, int deltaY)
	{
		for (; head != null; head = head.Next) {
			head.Bounds.Offset(new Point(deltaX, deltaY));
		}
	}
	
	/// <summary>
	/// Appends one node per non-empty path component after head. It returns the last node appended,
	/// or head when none is.
	/// </summary>
	private MappingNode VisualizeFolder(Graphics graphics, MappingNode head, string path, bool localMapping, bool noFinalIcon = false, bool markItems = false)
	{
		if (path == null)
			return null;

		// Trailing separators are removed so the last real component is the last array item and
		// receives the final icon.
		path = path.TrimEnd(new char[] { '\\', '/' });

		MappingNode lastDescriptor = head;
		string[] pathItems = path.Split(new char[] { '\\', '/' });
		NodeIcon lastIcon = NodeIcon.None;

		//Check for UNC on Windows
		if (localMapping && path.StartsWith(@"\\")) {
			lastIcon = NodeIcon.NetworkDrive;
			//Find machine name end
			int unrootedPart = path.IndexOf('\\', 2); //Skip //
			if (unrootedPart == -1)
				unrootedPart = path.Length + 1;
			
			pathItems = path.Substring(unrootedPart + 1).Split(new char[] { '\\', '/' });
			if (pathItems.Length > 0) //Append the root path
				pathItems[0] = path.Substring(0, unrootedPart) + @"\" + pathItems[0];
		}
		
		// An absolute remote path splits with an empty first item, which is shown as a "/" root
		// node. Example: /home/user gives /, home, user.
		if(!localMapping && pathItems.Length > 0 && string.IsNullOrEmpty(pathItems[0]))
			pathItems[0] = "/";

		for (int i = 0; i < pathItems.Length; i++) {
			string item = pathItems[i];
				
			// Empty items from doubled separators are skipped, so they add no node and no depth
			// level.
			if (string.IsNullOrEmpty (item))
				continue;
		
			// The row layout places each node right after the previous node's width on the same
			// row. The stacked layout indents by one line height and steps down one row.
			int wordSpacing = embeddedLineHeight;
			if (m_VertLayout)
				wordSpacing = lastDescriptor.Bounds.Width + wordSpacing;
			if (markItems)
				lastIcon = NodeIcon.Separator;
			// Only the last component gets a folder icon (open for local, plain for remote), and
			// only when no other icon was set.
			if (i == pathItems.Length - 1 && lastIcon == NodeIcon.None && !noFinalIcon)
				lastIcon = localMapping ? NodeIcon.OpenFolder : NodeIcon.Folder;
			
			lastDescriptor.Next = Visualize(graphics, new Point(lastDescriptor.Bounds.Left + wordSpacing, lastDescriptor.Bounds.Top + embeddedVerticalMargin), item, lastIcon);
			// Reset so a UNC network-drive icon applies to the first node only.
			lastIcon = NodeIcon.None;
			lastDescriptor.Next.Depth = lastDescriptor.Depth + 1;

			lastDescriptor = lastDescriptor.Next;	
		}

		return lastDescriptor;
	}

	/// <summary>
	/// Draws a node and its connector to the next node, then recurses down the chain, so the
	/// recursion depth equals the chain length.
	/// </summary>
	private void DrawChain(Graphics graphics, MappingNode head, Pen pen, bool backslash)
	{
		if (head == null)
			return;
		if (head.Icon != NodeIcon.None)
			graphics.DrawImage(imageList1.Images[(int)head.Icon], head.Bounds.Left + head.IconOffset.X, head.Bounds.Top + head.IconOffset.Y);
		if (head.Label != null)
			graphics.DrawString(head.Label, Font, Brushes.Black, (float)(head.Bounds.Left + head.TextOffset.X), (float)(head.Bounds.Top + head.TextOffset.Y));

		if (head.Next != null) 
        {
			if (m_VertLayout) 
            {
                
                // In the row layout, a text-only next node that follows a component gets a path
                // separator in the gap. After a head node, or before an icon node, a dotted line
                // is drawn instead.
                if ((head.Next.Icon == NodeIcon.None) && (head != embeddedHead) && (head != localHead)) 
                {
                    // Skips the separator after a label that already ends in one, such as the "/"
                    // root.
                    if (!head.Label.EndsWith("/") && !head.Label.EndsWith("\\"))
                    {
                        StringFormat sf = new StringFormat(StringFormat.GenericDefault);
                        sf.Alignment = StringAlignment.Center;
                        sf.LineAlignment = StringAlignment.Center;
                        graphics.DrawString(backslash ? "/" : @"\", Font, Brushes.Black, Rectangle.FromLTRB(head.Bounds.Right, head.Bounds.Top, head.Next.Bounds.Left, head.Next.Bounds.Bottom), sf);
                    }
                }
                else
                {
				    graphics.DrawLine(pen, head.Bounds.Right + 1, head.Bounds.Top + head.Bounds.Height / 2, head.Next.Bounds.Left - 1, head.Next.Bounds.Top + head.Next.Bounds.Height / 2);
                }
			} 
            else 
            {
				// The stacked layout draws an elbow: down from the centre of this node's icon,
				// then right to the next node's left edge at its mid-height.
				int iconLeft = head.Bounds.Left + head.IconOffset.X;
				Size iconSize = imageList1.ImageSize;
				int xPos = iconLeft + iconSize.Width / 2;

				int bottom = head.Bounds.Bottom + 1;
				int right = head.Next.Bounds.Left - 1;
				int nextMiddle = head.Next.Bounds.Top + head.Next.Bounds.Height / 2;

				graphics.DrawLines(pen, new Point[] { new Point(xPos, bottom), new Point(xPos, nextMiddle), new Point(right, nextMiddle) });
			}

			DrawChain(graphics, head.Next, pen, backslash);			
		}
	}
};
