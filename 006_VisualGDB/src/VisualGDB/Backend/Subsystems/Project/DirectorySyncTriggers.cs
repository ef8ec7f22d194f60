/*
 * Flags for when directories sync; for example, ProjectLoad | Debug is 0x5.
 */
using System;


namespace VisualGDB.Backend.Subsystems.Project
{
	[Flags]
	public enum  DirectorySyncTriggers
	{
		None     = 0,
		ProjectLoad = 0x1,
		Build = 0x2,
		Debug = 0x4,
	}
}
