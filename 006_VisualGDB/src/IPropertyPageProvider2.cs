using System.Drawing;

/// <summary>
/// Makes one kind of property page; the settings window lists the providers by SortOrder under
/// their title and icon.
/// </summary>
internal interface IPropertyPageProvider2
{
	int SortOrder
	{
		get;
	}
	Image Icon
	{
		get;
	}
	string Title
	{
		get;
	}
	IPropertyPage CreatePropertyPage(ProjectContext3 context, ComponentPair components);
}
