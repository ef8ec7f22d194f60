/// <summary>
/// Item flags with power-of-two values, so they combine using bitwise OR.
/// </summary>
public enum ItemFlags4
{
	None = 0,
	Hidden = 1,
	Locked = 2,
	ReadOnly = 4,

}
