using System;

/// <summary>
/// One property page of a project or configuration: the page's type (a) and the object it edits
/// (b).
/// </summary>
public struct PageEntry
{
	public Type a;
	public object b;

	public PageEntry(Type pageType, object page)
	{
		a = pageType;
		b = page;
	}

	public Type PageType => a;

	public object Page => b;
}
