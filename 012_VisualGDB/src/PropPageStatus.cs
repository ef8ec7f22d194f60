/// <summary>The status a property page reports to its site (the values of PROPPAGESTATUS).</summary>
public enum PropPageStatus : uint
{
	Dirty = 1,
	Validate = 2,
	Clean = 4,
}
