/// <summary>
/// What reading an attribute value needs to know beyond its unit header: where the unit's string
/// offsets start in .debug_str_offsets (DW_AT_str_offsets_base), for the string index forms. The
/// default is a unit that sets none (line tables read through it hold no index forms).
/// </summary>
public struct AttributeReadContext
{
	public ulong StringOffsetsBase;
}
