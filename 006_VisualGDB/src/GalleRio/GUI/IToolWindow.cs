/*
 * Lists the icon identifiers for tool windows and the minimal contract of a pane that loads a
 * document and can be closed.
 */
using System;

namespace GalleRio.GUI
{
	public enum ToolWindowIcon { Tux, ConsoleOld, Logcat, Embedded, Vgdb, Comport, FileManager, Profiler, Console, Lens, Find, Graph, Tree, Memory, Timer, Test, Coverage, Output, CodeExplorer, Trace,
 ProgramOutput,
 MicorocontrollerBlue,
 FindSymbolResults,
 AdvancedMemory,
 PreprocessorLens,
 Profiling,
 AdvancedWatch,
 AdvancedBuild,
 TinyCodeExplorer,
 Tracepoints,
 }

	public interface IViewerPaneControl
	{
		void LoadDocument(string document);
		void Close();
	}
}
