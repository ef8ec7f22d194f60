using System;

namespace GalleRio.GUI
{
	/// <summary>
	/// Describes why a tool window is activated: a display name for the reason (or the group of
	/// reasons when placed on the enum) and how the window reacts to it by default.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Enum | AttributeTargets.Class, AllowMultiple = false)]
	public class ActivationReasonInfoAttribute : Attribute
	{
		public readonly string Name;
		public readonly ActivationReasonFlags Flags;

		public ActivationReasonInfoAttribute(string name, ActivationReasonFlags flags)
		{
			Name = name;
			Flags = flags;
		}
	}
}
