/// <summary>The clipboard formats the project tree puts its items on the clipboard in.</summary>
public enum ProjectClipboardFormat
{
	/// <summary>The display name of the project the items come from.</summary>
	d,
	/// <summary>The project references of the items (CF_VSREFPROJECTITEMS).</summary>
	e,
}
