/*
 * Starts a Java helper that resumes an Android app under debugging, but only when the Java
 * runtime, the signer jar, the app tool jar and every ddmlib jar exist on disk. If a file is
 * missing, the launcher logs it, stays inactive and leaves Manager null, so callers check IsActive
 * first.
 */
using System;
using System.IO;

internal class AndroidDebugLauncher : IDisposable
{
	private JavaDebugPortManager manager = null;

	private static bool FilesExist(params string[] files)
	{
		foreach (var str in files)
		{
			if (!File.Exists(str))
			{
				HostHelpers.AppServices.Log("Cannot find " + str + ". Android Startup debugging won't work.");
				return false;
			}
		}
		return true;
	}

	public AndroidDebugLauncher(AndroidDebugLaunch.LaunchConfiguration config)
	{
		string javaPath = SigningTools.JavaPath;
		string toolsJar = SigningTools.SignerJarPath;
		string[] ddmlibJars = AndroidSdkTools.DdmlibJars;
		string appToolJar = Path.Combine(Path.GetDirectoryName(HostHelpers.ExecutablePath), "apptool.jar");
		string adbDirectory = Path.GetDirectoryName(AndroidSdkTools.AdbPath);

		// Stops at the first missing file. An empty ddmlib list passes the second check.
		if (!AndroidDebugLauncher.FilesExist(javaPath, toolsJar, appToolJar))
			return;
		if (!AndroidDebugLauncher.FilesExist(ddmlibJars))
			return;
		this.manager = new JavaDebugPortManager(javaPath, toolsJar, ddmlibJars, appToolJar, adbDirectory, config.Application.PackageName, config.ProcessId);
		this.manager.Start();
	}

	public bool IsActive
	{
		get { return this.manager != null; }
	}

	public JavaDebugPortManager Manager
	{
		get { return this.manager; }
	}

	public void Dispose()
	{
		if (this.manager != null)
			this.manager.Dispose();
	}
}
