/*
 * Finds reports of one kind for a project configuration. HasReportsForProject returns a bool, and
 * GetReportsForProject returns the report files and sets the report directory through an out
 * parameter. StartCommand is the command that starts a new session.
 */
using System.Windows;
using VisualGDB.Backend;
using ZalmeZa;
using Microsoft.Win32;

namespace VisualGDB.Backend
{
	public interface IProjectReportLocator
	{
		string ReportKind { get; }
		ProjectReportFileInfo[] GetReportsForProject(IProjectConfiguration project, out string reportDir);
		IStartSessionCommand StartCommand { get; }
		bool HasReportsForProject(IProjectConfiguration project);
	}
}
