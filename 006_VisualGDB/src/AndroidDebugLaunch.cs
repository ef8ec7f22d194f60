/// <summary>
/// How an Android app was launched for debugging, as the Java debug launcher needs it.
/// </summary>
internal class AndroidDebugLaunch
{
	/// <summary>
	/// The app to attach the Java debugger to and the ID of its process on the device.
	/// </summary>
	public class LaunchConfiguration
	{
		public ApplicationInfo Application;
		public int ProcessId;

		public override string ToString() => Application?.PackageName + " (" + ProcessId + ")";
	}

	public class ApplicationInfo
	{
		public string PackageName;
	}
}
