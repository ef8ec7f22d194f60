/*
 * Flags for how a value is set: none, as the current value, or forced.
 */
using System;

[Flags]
public enum SetValueOptions
{
	None = 0,
	Current = 1,
	Forced = 2,
}
