using System;

/// <summary>
/// Raised by a workspace project when its settings or contents change, so the host can mark it
/// for saving and refresh its views.
/// </summary>
public delegate void ProjectModifiedHandler(object sender, EventArgs e);
