/*
 * Holds a named project node with its settings, its child file items and a selected item. Every
 * assignment to the selected item raises SelectionChanged, even when the value is unchanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using GalleRio;

public partial class ProjectNode
{
	string m_Name;
	ProjectSettings m_Settings;
	FileItem m_Selected;

	public event EventHandler SelectionChanged;
	ObservableCollection<FileItem> m_Children = new ObservableCollection<FileItem>();

	public string Name { get { return m_Name; } set { m_Name = value; } }
	public ProjectSettings Settings { get { return m_Settings; } set { m_Settings = value; } }
	public FileItem Selected { get { return m_Selected; } set { m_Selected = value; if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty); } }

	/// <summary>
	/// Replacing Children swaps the whole collection without raising any event.
	/// </summary>
	public ObservableCollection<FileItem> Children { get { return m_Children; } set { m_Children = value; } }
}

/// <summary>
/// A bindable list of project nodes that adds no members to the base collection.
/// </summary>
public class ProjectNodeCollection : ObservableCollection<ProjectNode>
{
}
