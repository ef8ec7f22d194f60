namespace VisualTTY
{
	/// <summary>Whether showing a place in an editor also gives the editor the keyboard focus.</summary>
	public enum FocusMode
	{
		KeepFocus,
		FocusEditor,
	}
}
