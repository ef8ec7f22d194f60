using System;

/// <summary>
/// How the build cache treats a tracked unit. With TrackChanges the file may change on disk, so
/// its timestamp is checked again and it is read with the options for changing files.
/// </summary>
[Flags]
public enum UnitOptions
{
	None = 0,
	TrackChanges = 1,
}
