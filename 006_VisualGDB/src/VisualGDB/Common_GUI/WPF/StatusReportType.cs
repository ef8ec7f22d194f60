/*
 * Classifies a status report as progress, info, warning, error or hint.
 */
using VelmeNex.WPF;
using System;

namespace VisualGDB.Common_GUI.WPF
{
	public enum StatusReportType
	{
		Progress,
		Info,
		Warning,
		Error,
		Hint,
	}
}
