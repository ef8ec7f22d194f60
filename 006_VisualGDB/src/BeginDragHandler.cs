/// <summary>
/// Handles the shell folder view's BeginDrag event; returning false cancels the drag.
/// </summary>
public delegate bool BeginDragHandler();
