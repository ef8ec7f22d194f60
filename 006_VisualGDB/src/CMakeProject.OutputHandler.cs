using System.Threading;
using VisualGDB.Backend;
using VisualGDB.ProjectEngine;
using ZalmeZa.Commands;

internal partial class CMakeProject
{
	/// <summary>
	/// The project's status pane as the output of a project context (the upload of the sources
	/// to the build machine): lines and commands go to the pane, and the context is cancelled
	/// through the handler's abort event.
	/// </summary>
	private partial class ProjectContextOutputHandler : IBuildOutputSink
	{
		public void WriteLine(string s, OutputLineType type = OutputLineType.Raw)
		{
			HandleProjectContextOutputLine(s, out bool _);
		}

		public void RunCommand(string command, CommandLineAction action)
		{
			string line = action == null ? command : (action.Command + " " + action.Arguments).Trim();
			HandleProjectContextOutputLine(line, out bool _);
		}

		public EventWaitHandle GetCompletionHandle() => TryGetAbortEvent();

		/// <summary>The status pane shows no build mode: the upload is not a build the IDE tracks.</summary>
		public void SetBuildMode(VirtualProjectBuildType buildType, bool canCancel)
		{
		}

		/// <summary>The pane belongs to the project, which closes it when it is disposed.</summary>
		public void Dispose()
		{
		}
	}
}
