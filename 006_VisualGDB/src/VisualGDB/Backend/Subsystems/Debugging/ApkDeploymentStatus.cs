/*
 * Records which APK file went to which device, with the file's timestamp and the time of the last
 * deployment.
 */
using System;


namespace VisualGDB.Backend.Subsystems.Debugging
{
	public struct  ApkDeploymentStatus
	{
		public string ApkFile;
		public string DeviceID;
		public DateTime ApkTimestamp;
		public DateTime LastDeployment;
	}
}
