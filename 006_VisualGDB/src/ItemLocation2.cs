/*
 * Pairs a SourceLocation with an integer index; the constructor only stores both fields.
 */
using System;
using VisualGDBProjectHelpers;
using System.Windows;
using VelmeNex.WPF.FilesAndLists;
using System.Windows.Controls;
using ZalmeZa.Commands;

public struct ItemLocation2
{
	public SourceLocation Item;
	public int Index;
	public ItemLocation2(SourceLocation item, int index)
	{
		this.Item = item;
		this.Index = index;
	}
}
