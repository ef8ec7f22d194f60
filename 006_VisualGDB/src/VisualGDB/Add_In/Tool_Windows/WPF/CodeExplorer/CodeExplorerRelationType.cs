/*
 * Bit flags for how code relates to a symbol, meant to be combined: Read | Write = 3, and Pointer
 * | HeapAlloc = 0x28.
 */
using System;
using System.Windows.Controls;
using System.Xml.Serialization;
using GalleRio.IntelliSense;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using System.Windows;
using VisualGDB.Backend.Subsystems;


namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	[Flags]
	public enum CodeExplorerRelationType
	{
		None = 0,
		Read = 1, Write = 2, Instance = 4, Pointer = 8, SmartPointer = 0x10,
		HeapAlloc = 0x20, HeapFree = 0x40, StackInstance = 0x80
	}
}
