/*
 * Builds a tree node for a sketch file in an Arduino project, recording at construction whether it
 * is the main sketch and showing a distinct icon if so. Its nested handler answers CommandId.c on
 * a non-main file by asking the owning ArduinoProject to make that file the main sketch.
 */
#define TraceExceptions
namespace VisualGDB
{
	using System;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Collections.Generic;
	using Dravidor;

	class MainSketchFileNode : SketchFileNodeBase, IBrowseItem
	{
		ArduinoProject project;
		bool isMainSketch;

		public MainSketchFileNode(ArduinoProject cd, SourceNodeBase<ProjectBase, Images.ImageIndex, ProjectItem>.FileNode ddd, NodeServices b)
			: base(cd, ddd, b)
		{
			project = cd;
			// Computed once here, so Accepts compares against this snapshot.
			isMainSketch = cd.IsSameSketchPath(cd.SketchSettings.MainSketchFile, ddd.b);
			if (isMainSketch)
				x_2 = Images.ImageIndex.File_Arduino_Main;
			z_2 = new MainSketchHandler(this);
		}

		public override bool Accepts(object bs)
		{
			// Refuses reuse once main-sketch status differs from the constructor's snapshot; a
			// null project skips this check.
			if (project != null && project.IsSameSketchPath(project.SketchSettings.MainSketchFile, base.b.b) != isMainSketch)
				return false;

			return base.Accepts(bs);
		}

		public NodeState ResolveState(IEnumerable<IBrowseItem> bs)
		{
			// Enabled only when every item is a MainSketchFileNode; an empty set also yields
			// Enabled.
			if (bs.Count(v => !(v is MainSketchFileNode)) == 0)
				return NodeState.Enabled;

			return NodeState.Disabled;
		}

		private class MainSketchHandler : INodeHandler
		{
			readonly MainSketchFileNode node;

			public MainSketchHandler(MainSketchFileNode node)
			{
				this.node = node;
			}

			public object Payload
			{
				get { return null; }
			}

			public void HandleRequest(EventSender context, object request)
			{
				// The current main sketch ignores the command, so it is never set to itself.
				if (request is CommandId && (CommandId)request == CommandId.c && !node.isMainSketch)
				{
					ArduinoProject arduinoProject = node.bmo as ArduinoProject;
					if (arduinoProject != null)
						arduinoProject.SetMainSketch(node.b.b);
				}
			}

			public bool? CanHandle(object request)
			{
				if (request is CommandId && (CommandId)request == CommandId.c && !node.isMainSketch)
					return true;

				return null;
			}
		}
	}
}
