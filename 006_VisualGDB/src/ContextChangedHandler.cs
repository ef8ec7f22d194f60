using System;

/// <summary>
/// Raised when a project's configuration state changes; <paramref name="error"/> is what made the
/// last configuration fail, and null in every other state.
/// </summary>
public delegate void ContextChangedHandler(object sender, Exception error);
