/*
 * Three modes the Clang diagnostics view can take: EngineLog, ProjectStatus and RemoteFSStatus.
 */
using System.Windows;
using System.Windows.Controls;
using VisualGDBExtensibility;
using AlviVia;
using System.Windows.Threading;
using VisualGDB.Backend.Subsystems;
using MeldeTia.ToonStrudel;
using Dravidor;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	public enum ClangDiagnosticsViewMode
	{
		EngineLog,
		ProjectStatus,
		RemoteFSStatus,
	}
}
