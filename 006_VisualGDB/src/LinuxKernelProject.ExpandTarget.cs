internal partial class LinuxKernelProject
{
	/// <summary>
	/// Which build a kernel tree command asks the project for (carried by the build request's
	/// event arguments into BuildProjectInfo.Target): a for the item command CommandId2.a, b for
	/// CommandId2.f.
	/// </summary>
	public enum ExpandTarget
	{
		a,
		b,
	}
}
