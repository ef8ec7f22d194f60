/*
 * A project tree node for a sketch file that, when built, records whether the host's r check
 * matches the host's MainSketchFile against this node's file, and shows the Arduino main-file icon
 * if so. Accepts repeats that check and accepts only while the result still equals the stored
 * flag. A nested handler enables and handles SetAsMainSketch only on nodes that are not the main
 * sketch.
 */
using System.Collections.Generic;
using System.Linq;

internal class MainSketchFilter : ProjectRootNode, IProjectNode
{
	private readonly SketchHost host;
	/// <summary>
	/// Fixed at construction, so Accepts rejects this node once the host's answer changes.
	/// </summary>
	private readonly bool isMainSketch;

	public MainSketchFilter(SketchHost sketchHost, SourceNodeBase<Workspace, Images.ImageIndex, ProjectSettings>.FileNode descriptor, IProjectBuilder<Workspace> nodeHost) : base(sketchHost, descriptor, nodeHost)
	{
		this.host = sketchHost;
		this.isMainSketch = sketchHost.r(sketchHost.m1.MainSketchFile, descriptor.f);
		if (this.isMainSketch)
		{
			this.imageIndex = Images.ImageIndex.File_Arduino_Main;
		}
		this.handler = new MainSketchFilter.MainSketchHandler(this);
	}

	public override bool Accepts(object actualClient)
	{
		// A null host skips the comparison, leaving only the base check.
		return (this.host == null || this.host.r(this.host.m1.MainSketchFile, base.b.f) == this.isMainSketch) && base.Accepts(actualClient);
	}

	public DropEffect GetCombinedStatus(IEnumerable<IProjectNode> sketchFiles)
	{
		// Returns a only when every node is a MainSketchFilter, including an empty sequence; any
		// other node gives d.
		return (sketchFiles.Count((IProjectNode node) => !(node is MainSketchFilter)) == 0) ? DropEffect.a : DropEffect.d;
	}

	private class MainSketchHandler : CommandHandlerBase
	{
		private readonly MainSketchFilter owner;

		public MainSketchHandler(MainSketchFilter filter)
		{
			this.owner = filter;
		}

		public object CurrentValue
		{
			get
			{
				return null;
			}
		}

		public void HandleCommand(CommandContext context, object b)
		{
			if (b is ItemCommand)
			{
				ItemCommand hi = (ItemCommand)b;
				// Skipped on the main sketch node; otherwise the node's file goes to the host's o.
				if (hi == ItemCommand.SetAsMainSketch && !this.owner.isMainSketch)
				{
					((object)this.owner.s as SketchHost)?.o(((ProjectNodeBase<Workspace, Images.ImageIndex, ProjectSettings>)this.owner).b.f);
				}
			}
		}

		public bool? QueryCommandState(object item)
		{
			if (item is ItemCommand)
			{
				ItemCommand hi = (ItemCommand)item;
				if (hi == ItemCommand.SetAsMainSketch && !this.owner.isMainSketch)
				{
					return new bool?(true);
				}
			}
			// Any other command, or this command on the main sketch, yields null.
			return null;
		}
	}
}
