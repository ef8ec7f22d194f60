using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// A project whose settings document is hosted by the add-in itself: it owns the settings, tells
/// when they change, and works with the window that edits them.
/// </summary>
internal interface ProjectDocumentHost : HierarchyItemInfo
{
	VisualGDBProjectSettings2 GetSettings();

	void AddSettingsChangedHandler(EventHandler handler);

	/// <summary>IDE-level information for editing the given configuration (null for the active one).</summary>
	IDELevelProjectInfoForPropertyEditing GetProjectInfoForPropertyEditing(string configuration);

	/// <summary>Registers the settings editor window, or unregisters it with null.</summary>
	void SetEditor(IProjectSettingsHost editor);

	/// <summary>Tells the project that its settings were edited.</summary>
	void OnChanged();

	string GetFullPath();
}
