/*
 * Icons for Code Explorer view modes: File, List or Tree.
 */
using System.Collections.Generic;
using GalleRio.IntelliSense;
using System.Windows;
using Microsoft.Win32;


namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	public enum CodeExplorerViewIcon
	{
		File,
		List,
		Tree,
	}
}
