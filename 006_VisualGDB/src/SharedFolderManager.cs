/*
 * Translates paths between a Windows machine and a remote Linux host through SMB shares going
 * either way, and checks that those paths really lead to the same files. Windows folders shared to
 * the host are kept in one XML list in the user's local application data. Per-host settings sit in
 * the same directory, one ".hostsettings" file per host: where those shares are mounted on the
 * host, host folders shared back to Windows, and the SMB credentials. Ensure*Mapping first checks
 * a time-limited cache, then falls back to Validate*Share. Validate*Share picks the deepest
 * matching share, builds the mapped path and, if asked, tests it with a round-trip file, trying
 * one remount or reconnect if the test fails.
 */
using BSPEngine;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using VisualGDB.Backend;
using VisualGDB.Linux_Packages;
using VisualGDB.Mount_Manager;
using VisualGDBExtensibility;
using MeldeTia.Tools;

public class SharedFolderManager
{
	/// <summary>
	/// Opens connections to the remote host for tests and repairs, and supplies the PathMapper that
	/// ShareFolder asks for existing shares.
	/// </summary>
	ConnectionFactory _services;
	/// <summary>
	/// Holds the Windows folders shared to remote hosts. It reloads by itself when the file on disk
	/// changes.
	/// </summary>
	XmlStore<List<SharedWindowsFolder>> _sharedFoldersFromProject;
	/// <summary>
	/// Directory that holds both the shared-folder list and every per-host settings file.
	/// </summary>
	string _paths;
	private const string HostSettingsExtension = ".hostsettings";

	public SharedFolderManager(ConnectionFactory sp)
	{
		this._services = sp;

		string settings_path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

		string path = Path.Combine(settings_path, @"VisualGDB\SharedFolders");
		// Errors from creating the directory are ignored. Later reads still work, because the
		// store and the host loaders fall back to empty settings when the files cannot be read.
		try
		{
			System.IO.Directory.CreateDirectory(path);
		}
		catch
		{
		}
		this._sharedFoldersFromProject = new XmlStore<List<SharedWindowsFolder>>(path, "SharedFolders.xml");
		this._paths = path;
	}

	/// <summary>
	/// Reads every host settings file in the directory. A file that fails to parse is skipped, and
	/// a directory that cannot be read gives an empty list. Unlike _GetHostSettings, this does not
	/// set XMLFileName on the loaded objects.
	/// </summary>
	List<SMBSettingsForRemoteHost> _LoadAllHosts()
	{
		List<SMBSettingsForRemoteHost> hosts = new List<SMBSettingsForRemoteHost>();
		try
		{
			foreach (string s in Directory.GetFiles(this._paths, "*" + HostSettingsExtension))
			{
				try
				{
					hosts.Add(XmlTools.LoadObject<SMBSettingsForRemoteHost>(s));
				}
				catch
				{
				}
			}

		}
		catch
		{
		}
		return hosts;
	}

	/// <summary>
	/// Never returns null: a missing or unparsable file gives new settings with only HostName set.
	/// On success it records the source file in XMLFileName, so _SaveHostSettings writes back to
	/// the same file.
	/// </summary>
	SMBSettingsForRemoteHost _GetHostSettings(string hostname)
	{
		try
		{
			string fileName = Path.Combine(this._paths, hostname + HostSettingsExtension);
			if (!File.Exists(fileName))
				return new SMBSettingsForRemoteHost() { HostName = hostname };
			var res = XmlTools.LoadObject<SMBSettingsForRemoteHost>(fileName);
			res.XMLFileName = fileName;
			return res;
		}
		catch
		{
			return new SMBSettingsForRemoteHost() { HostName = hostname };
		}
	}

	/// <summary>
	/// New settings are saved under hostname plus the extension. Write errors are swallowed, so
	/// callers cannot tell whether the change was kept.
	/// </summary>
	void _SaveHostSettings(SMBSettingsForRemoteHost host)
	{
		try
		{
			if (string.IsNullOrEmpty(host.XMLFileName))
				host.XMLFileName = Path.Combine(this._paths, host.HostName + HostSettingsExtension);
			XmlTools.SaveObject(host, host.XMLFileName);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Takes the share root off localPath, turns backslashes into slashes and appends the rest to
	/// the mount point. Example: FolderPath "C:\Proj\", mount "/mnt/proj/", local "C:\Proj\src\a".
	/// The trimmed root "C:\Proj" has length 7, leaving "\src\a", which becomes "src/a", giving
	/// "/mnt/proj/src/a". localPath must start with the share folder. If it is the share root
	/// itself, the suffix is empty and the bare mount point comes back.
	/// </summary>
	static string MapWindowsPathToUnix(SharedWindowsFolder sf, string osMountPoint, string localPath)
	{
		string suffix = localPath.Substring(sf.FolderPath.TrimEnd('\\').Length).Replace('\\', '/');
		string dir = osMountPoint;
		if (dir.EndsWith("/"))
			dir = dir.TrimEnd('/');
		if (suffix.StartsWith("/"))
			suffix = suffix.TrimStart('/');
		if (suffix == "")
			return dir;
		return dir + "/" + suffix;
	}

	static string MapUnixPathToWindows(string hostname, SharedUnixFolder sf, string localPath)
	{
		string suffix = localPath.Substring(sf.FolderPath.TrimEnd('/').Length).Replace('/', '\\');
		string dir = string.IsNullOrEmpty(sf.LocalNetworkDrive) ? string.Format(@"\\{0}\{1}", hostname, sf.ShareName) : sf.LocalNetworkDrive;
		if (dir.EndsWith("\\"))
			dir = dir.TrimEnd('\\');
		if (suffix.StartsWith("\\"))
			suffix = suffix.TrimStart('\\');
		if (suffix == "")
			return dir;
		return dir + "\\" + suffix;
	}

	/// <summary>
	/// Wraps the argument in single quotes for a POSIX shell. Each embedded quote becomes '\''
	/// (close the quote, add an escaped quote, reopen), so it's becomes 'it'\''s'.
	/// </summary>
	static string QuoteShellArgument(string argument)
	{
		return "'" + argument.Replace("'", "'\\''") + "'";
	}

	/// <summary>
	/// Dictionary lookups use the struct's default field-by-field equality. HostSettings therefore
	/// matches by RemoteHostSettings' own Equals. IsWindows keeps the two mapping directions apart
	/// for the same path.
	/// </summary>
	private struct CacheKey
	{
		public readonly RemoteHostSettings HostSettings;
		public readonly string Path;
		public readonly bool IsWindows;

		public CacheKey(RemoteHostSettings hostSettings, string path, bool isWindows)
		{
			this.HostSettings = hostSettings;
			this.Path = path;
			this.IsWindows = isWindows;
		}
	}

	/// <summary>
	/// A cached mapping result. It counts only while younger than the configured retest timeout (in
	/// milliseconds) and while its path is not null.
	/// </summary>
	private class CacheEntry
	{
		public readonly string Path;
		public DateTime Timestamp = DateTime.Now;

		public CacheEntry(string path)
		{
			this.Path = path;
		}

		public bool IsValid
		{
			get => ((DateTime.Now - Timestamp).TotalMilliseconds < HostHelpers.AppServices.AppSettings.Common.SSH.SharedFolderRetestingTimeout && Path != null);
		}
	}

	/// <summary>
	/// One cache serves both mapping directions. Only successful validations are stored.
	/// </summary>
	Dictionary<CacheKey, CacheEntry> _cachedMappings = new Dictionary<CacheKey, CacheEntry>();

	/// <summary>
	/// On a fresh cache hit it returns the cached path without contacting the host and restarts the
	/// entry's timer, so a mapping in steady use is not re-tested. Otherwise it runs the full
	/// validation and caches the resulting path. Despite its name, windowsDir here receives the
	/// host-side Unix path made by MapWindowsPathToUnix. A failure is not cached, so the next call
	/// validates again.
	/// </summary>
	public bool EnsureWindowsMapping(RemoteHostSettings hostSettings, string localPath, ref string windowsDir, bool autoInstall, OutputLineHandler2 logMessage = null)
	{
		var key = new CacheKey(hostSettings, localPath, true);
		if (_cachedMappings.TryGetValue(key, out CacheEntry cm) && cm.IsValid)
		{
			cm.Timestamp = DateTime.Now;
			windowsDir = cm.Path;
			return true;
		}

		if (ValidateWindowsShare(hostSettings, localPath, ref windowsDir, autoInstall, out var temp, logMessage))
		{
			_cachedMappings[key] = new CacheEntry(windowsDir);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Same caching as EnsureWindowsMapping, for host folders reached from Windows. windowsDir
	/// receives the Windows path for the host path.
	/// </summary>
	public bool EnsureUnixMapping(RemoteHostSettings hostSettings, string localPath, ref string windowsDir, bool autoInstall, OutputLineHandler2 logMessage = null)
	{
		var key = new CacheKey(hostSettings, localPath, false);
		if (_cachedMappings.TryGetValue(key, out CacheEntry cm) && cm.IsValid)
		{
			cm.Timestamp = DateTime.Now;
			windowsDir = cm.Path;
			return true;
		}

		if (ValidateUnixShare(hostSettings, localPath, ref windowsDir, autoInstall, out SharedUnixFolder hostSharedFolder, logMessage))
		{
			_cachedMappings[key] = new CacheEntry(windowsDir);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Reverse lookup from a host path to a Windows path through this machine's shares. It looks at
	/// the host's mounts whose share is still in the shared list and whose mount point contains
	/// hostPath, and keeps the longest mount point. Example: mount "/mnt/p" of share P (C:\Proj)
	/// and hostPath "/mnt/p/src/a.c" give hostSubPath "src/a.c" and the result "C:\Proj\src\a.c".
	/// Any exception returns null.
	/// </summary>
	public string ResolveLocalPath(RemoteHostSettings hostSettings, string hostPath, out string localRoot, out string hostMountPoint, out string hostSubPath)
	{
		hostSubPath = null;
		hostMountPoint = null;
		localRoot = null;
		try
		{
			if (!RemoteHostSettings.IsValid(hostSettings) || hostPath == null)
				return null;

			SMBSettingsForRemoteHost sharingConfig = _GetHostSettings(hostSettings.HostName);
			if (sharingConfig == null)
				return null;

			// Share names are matched case-insensitively. If two entries have the same name, the
			// later one replaces the earlier.
			Dictionary<string, SharedWindowsFolder> sharesByNames = new Dictionary<string, SharedWindowsFolder>(StringComparer.InvariantCultureIgnoreCase);
			foreach (SharedWindowsFolder folder in _sharedFoldersFromProject.Value)
			{
				if (folder.ShareName != null)
					sharesByNames[folder.ShareName] = folder;
			}

			{
				List<MountedFolder> candidates = new List<MountedFolder>();
				if (sharingConfig.MountedFolders != null)
				{
					foreach (MountedFolder f in sharingConfig.MountedFolders)
					{
						if (sharesByNames.ContainsKey(f.ShareName) && PathHelper.IsLocalPathWithin(hostPath, f.MountPoint, false))
							candidates.Add(f);
					}
				}


				if (candidates.Count == 0)
					return null;

				// The longest mount point wins, so a share mounted inside another share's mount
				// point takes priority.
				MountedFolder bestCandidate = candidates[0];
				foreach (MountedFolder f in candidates)
				{
					if (f.MountPoint.Length > bestCandidate.MountPoint.Length)
						bestCandidate = f;
				}

				hostSubPath = hostPath.Substring(bestCandidate.MountPoint.Length).TrimStart('/');
				localRoot = PathUtils.NormalizePath(sharesByNames[bestCandidate.ShareName].FolderPath);

				hostMountPoint = bestCandidate.MountPoint;
				return Path.Combine(localRoot, hostSubPath).Replace('/', '\\');

			}
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Finds which share on this machine reaches localPath from the host. It gathers shares that
	/// are mounted on the host and contain localPath. If the caller's earlier windowsDir is exactly
	/// what one of them produces, that share is kept and the search stops. Otherwise the share with
	/// the longest folder path is chosen. With autoInstall set, it creates localPath, tests the
	/// mapping, and on failure remounts the share on the host with the share's saved credentials
	/// and tests once more.
	/// </summary>
	public bool ValidateWindowsShare(RemoteHostSettings hostSettings, string localPath, ref string windowsDir, bool autoInstall, out SharedWindowsFolder projectShare, OutputLineHandler2 logMessage = null)
	{
		projectShare = null;
		if (!RemoteHostSettings.IsValid(hostSettings) || localPath == null)
			return false;

		SMBSettingsForRemoteHost sharingConfig = _GetHostSettings(hostSettings.HostName);
		if (sharingConfig == null)
			return false;

		Dictionary<string, MountedFolder> mountedFolderMappings = new Dictionary<string, MountedFolder>(StringComparer.InvariantCultureIgnoreCase);
		// Keyed by share name, case-insensitively. If one share is mounted at several points, the
		// last one listed wins.
		foreach (MountedFolder f in sharingConfig.MountedFolders)
			mountedFolderMappings[f.ShareName] = f;

		if (this._sharedFoldersFromProject == null)
			return false;

		{
			List<SharedWindowsFolder> candidates = new List<SharedWindowsFolder>();
			foreach (SharedWindowsFolder folder in this._sharedFoldersFromProject.Value)
			{
				MountedFolder mount;
				if (mountedFolderMappings.TryGetValue(folder.ShareName, out mount) && PathUtils.IsLocalPathWithin(localPath, folder.FolderPath))
				{
					// An exact ordinal match against the earlier result. This keeps a working
					// mapping stable even when a deeper share would now be preferred.
					if (windowsDir != null && projectShare == null && MapWindowsPathToUnix(folder, mount.MountPoint, localPath) == windowsDir)
					{
						projectShare = folder;
						break;
					}

					candidates.Add(folder);
				}
			}

			string windowsPath;
			if (projectShare == null)
			{
				if (logMessage != null)
				{
					if (windowsDir == null)
						logMessage(string.Format("Searching for the best way to map {0} to {1} via shared folders...", localPath, hostSettings.HostName), OutputLineType.Info);
					else
						logMessage(string.Format("{0} is no longer mapped as {1} on {2}. Searching for alternatives...", localPath, windowsDir, hostSettings.HostName), OutputLineType.Warning);
				}
				if (candidates.Count == 0)
				{
					if (logMessage != null)
						logMessage("Found no valid mapping. Please check your VisualKernel Project Properties", OutputLineType.Error);
					return false;
				}

				// Picks the share with the longest folder path, which is the most specific share
				// containing localPath.
				projectShare = candidates[0];
				foreach (SharedWindowsFolder folder in candidates)
				{
					if (folder.FolderPath.Length > projectShare.FolderPath.Length)
						projectShare = folder;
				}

				// The ref parameter now holds the new mapping. It keeps that value even if the
				// test below fails.
				windowsDir = windowsPath = MapWindowsPathToUnix(projectShare, mountedFolderMappings[projectShare.ShareName].MountPoint, localPath);
			}
			else
				windowsPath = windowsDir;

			// Without autoInstall, success rests on configuration alone: nothing is created
			// locally and the host is not contacted.
			if (autoInstall)
			{
				if (!Directory.Exists(localPath))
				{
					if (logMessage != null)
						logMessage(string.Format("Creating directory {0}...", localPath), OutputLineType.Info);
					Directory.CreateDirectory(localPath);
				}

				if (logMessage != null)
					logMessage(string.Format("Testing shared folder-based mapping {0} <=> {2}:{1}...", localPath, windowsPath, hostSettings.HostName), OutputLineType.Info);
				using (var connection = _services.OpenTarget(hostSettings, AccessFlags8.None, null))
				{
					if (!VerifyMapping(connection, localPath, windowsPath, logMessage, null))
					{
						if (logMessage != null)
							logMessage(string.Format("Test failed. {0} is not mapped to {1}. Attempting repair...", localPath, windowsPath), OutputLineType.Warning);

						bool testSucceeded = false;
						try
						{
							// Mounts the share on the host, using the address the host uses to
							// reach this machine and the share's own user name and decrypted
							// password. An exception is logged and leaves testSucceeded false.
							SambaShareManager.MountShare(connection, sharingConfig.AddressForLocalMachine, projectShare.ShareName, mountedFolderMappings[projectShare.ShareName].MountPoint, projectShare.UserName, PasswordProtector.DecryptPassword(projectShare.EncryptedSavedPassword, "com.dravidor.smartty.passwords"), logMessage);
							testSucceeded = VerifyMapping(connection, localPath, windowsPath, logMessage, null);
						}
						catch (Exception ex)
						{
							if (logMessage != null)
								logMessage(string.Format("Repair failed: {0}", ex.Message), OutputLineType.Error);
						}

						if (!testSucceeded)
						{
							if (logMessage != null)
								logMessage(string.Format("Error: {0} Failed to validate shared folder-based mapping. Please examine build log and verify {0} Project Properties.", "VisualKernel"), OutputLineType.Error);
							return false;
						}

						if (logMessage != null)
							logMessage(string.Format("Repair successful."), OutputLineType.Info);
					}
				}
			}
			return true;
		}
	}

	/// <summary>
	/// Does the same for host folders shared out to Windows. It picks the deepest host share
	/// containing hostPath, or keeps the one whose mapped path equals the caller's earlier
	/// windowsPath, compared case-insensitively as Windows paths are. The repair step creates
	/// hostPath on the host, connects Windows to the share with the host-wide SMB credentials and
	/// optional drive letter, and then tests again.
	/// </summary>
	public bool ValidateUnixShare(RemoteHostSettings hostSettings, string hostPath, ref string windowsPath, bool autoInstall, out SharedUnixFolder hostSharedFolder, OutputLineHandler2 logMessage = null)
	{
		hostSharedFolder = null;
		if (!RemoteHostSettings.IsValid(hostSettings) || hostPath == null)
			return false;

		SMBSettingsForRemoteHost sharingConfig = _GetHostSettings(hostSettings.HostName);
		if (sharingConfig == null)
			return false;

		List<SharedUnixFolder> candidates = new List<SharedUnixFolder>();
		if (sharingConfig.SharedFolders != null)
		{
			foreach (SharedUnixFolder folder in sharingConfig.SharedFolders)
			{
				if (PathHelper.IsLocalPathWithin(hostPath, folder.FolderPath, false))
				{
					if (windowsPath != null && hostSharedFolder == null && StringComparer.InvariantCultureIgnoreCase.Compare(MapUnixPathToWindows(hostSettings.HostName, folder, hostPath), windowsPath) == 0)
					{
						hostSharedFolder = folder;
						break;
					}

					candidates.Add(folder);
				}
			}
		}

		string forwardPath, resultPath;
		if (hostSharedFolder == null)
		{
			if (logMessage != null)
			{
				if (windowsPath == null)
					logMessage(string.Format("Searching for the best way to access {0} share on {1}...", hostPath, hostSettings.HostName), OutputLineType.Info);
				else
					logMessage(string.Format("{0} from {2} is no longer available as {1}. Searching for alternatives...", hostPath, windowsPath, hostSettings.HostName), OutputLineType.Warning);
			}
			if (candidates.Count == 0)
			{
				if (logMessage != null)
					logMessage("Found no valid mapping. Please check your VisualKernel Project Properties", OutputLineType.Error);
				return false;
			}

			hostSharedFolder = candidates[0];
			foreach (SharedUnixFolder folder in candidates)
			{
				if (folder.FolderPath.Length > hostSharedFolder.FolderPath.Length)
					hostSharedFolder = folder;
			}

			// The ref parameter takes the new Windows path before any test, so it stays changed
			// even when validation later fails.
			windowsPath = forwardPath = MapUnixPathToWindows(hostSettings.HostName, hostSharedFolder, hostPath);
			resultPath = forwardPath;
		}
		else
			resultPath = windowsPath;

		if (autoInstall)
		{
			if (logMessage != null)
				logMessage(string.Format("Testing mounted share-based mapping {0} <=> {2}:{1}...", resultPath, hostPath, hostSettings.HostName), OutputLineType.Info);
			using (var connection = _services.OpenTarget(hostSettings, AccessFlags8.None, null))
			{
				// VerifyMapping takes the Windows side first. Here that is the network path, and
				// hostPath is read back over the connection.
				if (!VerifyMapping(connection, resultPath, hostPath, logMessage, null))
				{
					if (logMessage != null)
						logMessage(string.Format("Test failed. {0} is not mapped to {1}. Attempting repair...", hostPath, resultPath), OutputLineType.Warning);

					// Creates the directory on the host first, so it exists once the share is
					// reconnected. The command's result is not checked.
					connection.Succeeds("mkdir", "-p " + QuoteShellArgument(hostPath), null, null, logMessage, 10000, CommandFlags.None);

					bool testSucceeded = false;
					try
					{
						NetworkConnection.ValidateConnection(hostSettings.HostName, hostSharedFolder.ShareName, sharingConfig.SMBUserName, PasswordProtector.DecryptPassword(sharingConfig.EncryptedSavedPassword, "com.dravidor.smartty.passwords"), hostSharedFolder.LocalNetworkDrive, true);
						testSucceeded = VerifyMapping(connection, resultPath, hostPath, logMessage, null);
					}
					catch (Exception ex)
					{
						if (logMessage != null)
							logMessage(string.Format("Repair failed: {0}", ex.Message), OutputLineType.Error);
					}

					if (!testSucceeded)
					{
						// The writability check runs only when the connection's SettingsKey equals
						// the SMB user name. Its result only adds a warning to the log.
						if (sharingConfig != null && connection.SettingsKey == sharingConfig.SMBUserName)
						{
							if (!connection.Succeeds("test", "-w " + QuoteShellArgument(hostPath), null, null, null, -1, CommandFlags.None) && logMessage != null)
								logMessage(hostPath + " is not writable by " + connection.SettingsKey + "! Please adjust the permissions on the remote machine.", OutputLineType.Warning);
						}
						if (logMessage != null)
							logMessage(string.Format("Error: VisualKernel Failed to validate mounted resource-based mapping. Please examine build log and verify VisualKernel Project Properties."), OutputLineType.Error);
						return false;
					}

					if (logMessage != null)
						logMessage(string.Format("Repair successful."), OutputLineType.Info);
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Opens a separate connection for each call and disposes it once the single verification
	/// finishes.
	/// </summary>
	public bool TestMapping(RemoteHostSettings settings, string localPath, string hostPath, OutputLineHandler2 logMessage = null)
	{
		using (var connection = _services.OpenTarget(settings, AccessFlags8.None, null))
			return VerifyMapping(connection, localPath, hostPath, logMessage, null);
	}

	/// <summary>
	/// Proves a mapping by writing a random number into a uniquely named file under localPath and
	/// reading hostPath + "/" + name back over the connection. The mapping is valid only if the
	/// text matches exactly. Missing or empty localPath, wrong contents and any exception all give
	/// false with a warning. The local test file is deleted at the end in every case.
	/// </summary>
	internal bool VerifyMapping(TargetController connection, string localPath, string hostPath, OutputLineHandler2 logMessage = null, IBuildTask progress = null)
	{
		if (string.IsNullOrEmpty(localPath))
		{
			if (logMessage != null)
				logMessage(string.Format("Local windows directory for {0} was not specified", hostPath), OutputLineType.Warning);
			return false;
		}

		DateTime start = DateTime.Now;
		// Checks again and again, without sleeping, for up to about 3 seconds, so that a network
		// drive that was just connected has time to appear.
		while (!Directory.Exists(localPath))
		{
			var elapsed = (DateTime.Now - start);
			if (elapsed.TotalSeconds > 3)
			{
				if (logMessage != null)
					logMessage(string.Format("Mapping {0} <=> {1} is invalid: the directory {2} does not exist", localPath, hostPath, localPath), OutputLineType.Warning);
				return false;
			}
		}

		Random rnd = new Random();
		string name = null;
		string fn = null;
		// Tries up to 100 random names to avoid an existing file. If all of them are taken, the
		// last name is used anyway.
		for (int i = 0; i < 100; i++)
		{
			name = "vgdb" + rnd.Next(int.MaxValue).ToString() + ".tmp";
			// The trailing backslash is added only on the first pass. After that localPath already
			// ends with one.
			if (!localPath.EndsWith("\\"))
				localPath += "\\";
			fn = Path.Combine(localPath, name);
			if (!File.Exists(fn))
				break;
		}

		string contents = rnd.Next(int.MaxValue).ToString();
		try
		{
			start = DateTime.Now;
			if (logMessage != null)
				logMessage(string.Format("Trying to create {0}...", fn), OutputLineType.Info);
			// Retries the write every 500 ms until 5 seconds have passed, then rethrows into the
			// outer handler, which logs the error and returns false.
			for (; ; )
			{
				try
				{
					File.WriteAllText(fn, contents);
					break;
				}
				catch (Exception ex)
				{
					var elapsed = (DateTime.Now - start);
					bool retry = elapsed.TotalMilliseconds < 5000;
					if (logMessage != null)
						logMessage(string.Format("Warning: failed to create {0}: {1}.{2}", fn, ex.Message, retry ? " Retrying..." : ""), OutputLineType.Warning);

					if (!retry)
						throw;

					System.Threading.Thread.Sleep(500);
				}
			}

			// Marks the write stage as done. The finally block below reports the read stage with
			// its real outcome.
			progress?.ReportTaskCompletion(true);
			string testFile = HostHelpers.CreateTempFilePath();
			string remoteFile = hostPath + "/" + name;
			bool success = false;
			try
			{
				if (connection.DownloadText(remoteFile) != contents)
				{
					if (logMessage != null)
						logMessage(string.Format("Mapping {0} <=> {1} is invalid: mismatched contents of {2}", localPath, hostPath, remoteFile), OutputLineType.Warning);
					return false;
				}

				success = true;
			}
			catch (Exception ex)
			{
				if (logMessage != null)
					logMessage(string.Format("Mapping {0} <=> {1} is invalid: {2}", localPath, hostPath, ex.Message), OutputLineType.Warning);
				return false;
			}
			finally
			{
				progress?.ReportTaskCompletion(success);
				try
				{
					File.Delete(testFile);
				}
				catch
				{
				}
			}
			return true;
		}
		catch (Exception ex)
		{
			if (logMessage != null)
				logMessage(string.Format("Mapping {0} <=> {1} is invalid: {2}", localPath, hostPath, ex.Message), OutputLineType.Warning);
			return false;
		}
		finally
		{
			try
			{
				// Removing the local test file is attempted on every path out of the method, and
				// errors are ignored.
				File.Delete(fn);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Runs the verification under the application's ExecuteSafe wrapper with a progress display.
	/// Its log lines go into the progress output and the three TestingStages labels are shown.
	/// </summary>
	public bool CheckDirectoryMapping(RemoteHostSettings settings, string localPath, string hostPath)
	{
		using (var connection = _services.OpenTarget(settings, AccessFlags8.None, null))
			return HostHelpers.AppServices.ExecuteSafe<bool>(
				new IOperationCallback<bool>(progress => VerifyMapping(connection, localPath, hostPath, new OutputLineHandler2(new OutputCapture(progress).AppendLine), progress)),
				"Checking directory mapping", 0, TestingStages);
	}

	public IEnumerable<SharedWindowsFolder> SharedWindowsFolders
	{
		get { return _sharedFoldersFromProject.Value; }
	}

	/// <summary>
	/// Share names must be unique, ignoring case. A duplicate throws before anything changes.
	/// Otherwise the list is saved at once, and a failed save is not reported.
	/// </summary>
	public void AddSharedFolder(SharedWindowsFolder folder)
	{
		for (int i = 0; i < _sharedFoldersFromProject.Value.Count; i++)
		{
			if (StringComparer.InvariantCultureIgnoreCase.Compare(_sharedFoldersFromProject.Value[i].ShareName, folder.ShareName) == 0)
				throw new Exception("The shared folder \"" + folder.ShareName + "\" is already managed by VisualKernel. Please remove it first.");
		}
		_sharedFoldersFromProject.Value.Add(folder);
		_sharedFoldersFromProject.Save();
	}

	/// <summary>
	/// Removes the first entry with a matching name, ignoring case. If the name is not found,
	/// nothing is saved.
	/// </summary>
	public void RemoveSharedFolder(SharedWindowsFolder folder)
	{
		for (int i = 0; i < _sharedFoldersFromProject.Value.Count; i++)
		{
			if (StringComparer.InvariantCultureIgnoreCase.Compare(_sharedFoldersFromProject.Value[i].ShareName, folder.ShareName) == 0)
			{
				_sharedFoldersFromProject.Value.RemoveAt(i);
				_sharedFoldersFromProject.Save();
				return;
			}
		}
	}

	/// <summary>
	/// Collects every mount of the share across all host files. This match uses current-culture
	/// case-insensitive comparison, where the other lookups use the invariant culture.
	/// </summary>
	public List<MountInfo> GetMountsForShare(string shareName)
	{
		var res = new List<MountInfo>();
		foreach (var host in _LoadAllHosts())
		{
			if (host.MountedFolders != null)
			{
				foreach (var mf in host.MountedFolders)
				{
					if (StringComparer.CurrentCultureIgnoreCase.Compare(mf.ShareName, shareName) == 0)
						res.Add(new MountInfo() { HostName = host.HostName, MountPoint = mf.MountPoint, ShareName = mf.ShareName, AddressForLocalMachine = host.AddressForLocalMachine });
				}
			}
		}
		return res;
	}

	/// <summary>
	/// Returns the first mount point that matches, ignoring case, across hosts in file enumeration
	/// order. Returns null if none matches.
	/// </summary>
	public string GetShareNameForMountPoint(string osMountPoint)
	{
		foreach (var host in _LoadAllHosts())
		{
			if (host.MountedFolders != null)
			{
				foreach (var mf in host.MountedFolders)
				{
					if (string.Compare(mf.MountPoint, osMountPoint, true) == 0)
						return mf.ShareName;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// The server address is set for the whole host, not per mount. A mount point already used on
	/// that host, compared exactly, throws before anything is saved.
	/// </summary>
	public MountInfo AddMountedFolder(string hostname, string share, string mountPoint, string serverAddress)
	{
		var host = _GetHostSettings(hostname);
		host.AddressForLocalMachine = serverAddress;
		foreach (var existing in host.MountedFolders)
		{
			if (existing.MountPoint == mountPoint)
				throw new Exception(string.Format("{0} is already selected as a mount point for {1} on {2}. Please select a different mount point.", mountPoint, existing.ShareName, hostname));
		}
		host.MountedFolders.Add(new MountedFolder() { MountPoint = mountPoint, ShareName = share });
		_SaveHostSettings(host);
		return new MountInfo() { HostName = hostname, MountPoint = mountPoint, ShareName = share, AddressForLocalMachine = serverAddress };
	}

	/// <summary>
	/// Gives a null password when none is saved. The user name comes back either way.
	/// </summary>
	internal void GetCredentials(string hostname, out string userName, out string password)
	{
		var host = _GetHostSettings(hostname);
		userName = host.SMBUserName;
		if (host.EncryptedSavedPassword == null)
		{
			password = null;
			return;
		}
		password = PasswordProtector.DecryptPassword(host.EncryptedSavedPassword, "com.dravidor.smartty.passwords");
	}

	/// <summary>
	/// Removes the first mount with exactly this mount point, then saves even if nothing was
	/// removed.
	/// </summary>
	public void RemoveMountedFolder(MountInfo mount)
	{
		var host = _GetHostSettings(mount.HostName);
		for (int i = 0; i < host.MountedFolders.Count; i++)
		{
			if (host.MountedFolders[i].MountPoint == mount.MountPoint)
			{
				host.MountedFolders.RemoveAt(i);
				break;
			}
		}
		_SaveHostSettings(host);
	}

	/// <summary>
	/// Builds a table from host path prefixes to Windows roots for both directions. Each host path
	/// gets exactly one trailing slash, so lookups cannot match a partial directory name. Host
	/// shares are added after mounts, so a host share at the same path as a mount replaces that
	/// mount's entry.
	/// </summary>
	public PathMapping GetPathMapping(string hostname)
	{
		var host = _GetHostSettings(hostname);

		Dictionary<string, string> mapped = new Dictionary<string, string>();
		Dictionary<string, SharedWindowsFolder> byName = new Dictionary<string, SharedWindowsFolder>(StringComparer.InvariantCultureIgnoreCase);
		foreach (SharedWindowsFolder folder in _sharedFoldersFromProject.Value)
		{
			if (folder.ShareName != null)
				byName[folder.ShareName] = folder;
		}
		if (host != null)
		{
			if (host.MountedFolders != null)
			{
				foreach (var mf in host.MountedFolders)
				{
					SharedWindowsFolder folder;
					if (mf.ShareName != null && byName.TryGetValue(mf.ShareName, out folder) && folder != null && !string.IsNullOrEmpty(folder.FolderPath))
						mapped[mf.MountPoint.TrimEnd('/') + "/"] = folder.FolderPath;
				}
			}
			if (host.SharedFolders != null)
			{
				foreach (var sf in host.SharedFolders)
				{
					if (sf.FolderPath != null)
					{
						string localPath = string.IsNullOrEmpty(sf.LocalNetworkDrive) ? string.Format(@"\\{0}\{1}", hostname, sf.ShareName) : sf.LocalNetworkDrive;
						mapped[sf.FolderPath.TrimEnd('/') + "/"] = localPath;
					}
				}
			}
		}
		return new PathMapping(mapped);
	}

	public List<SharedFolderRecord> GetSharedUnixFolderRecords()
	{
		var res = new List<SharedFolderRecord>();
		foreach (var host in _LoadAllHosts())
		{
			if (host.SharedFolders != null)
			{
				foreach (var sf in host.SharedFolders)
					res.Add(new SharedFolderRecord() { LocalNetworkDrive = sf.LocalNetworkDrive, FolderPath = sf.FolderPath, ShareName = sf.ShareName, HostName = host.HostName, UserName = host.SMBUserName, EncryptedPassword = host.EncryptedSavedPassword });
			}
		}
		return res;
	}

	/// <summary>
	/// Replaces the host share with the same name (exact comparison) or appends a new one. User
	/// name and password are stored for the host, so saving any record changes the credentials of
	/// every share on that host.
	/// </summary>
	public void SaveSharedUnixFolder(SharedFolderRecord record)
	{
		bool found = false;
		SharedUnixFolder folder = new SharedUnixFolder() { FolderPath = record.FolderPath, LocalNetworkDrive = record.LocalNetworkDrive, ShareName = record.ShareName };
		var settings = _GetHostSettings(record.HostName);
		for (int i = 0; i < settings.SharedFolders.Count; i++)
		{
			if (settings.SharedFolders[i].ShareName == record.ShareName)
			{
				settings.SharedFolders[i] = folder;
				found = true;
				break;
			}
		}
		settings.SMBUserName = record.UserName;
		settings.EncryptedSavedPassword = record.EncryptedPassword;
		if (!found)
			settings.SharedFolders.Add(folder);
		_SaveHostSettings(settings);
	}

	/// <summary>
	/// Removes the first share with this exact name, then saves the host file either way.
	/// </summary>
	public void RemoveSharedUnixFolder(SharedFolderRecord record)
	{
		var settings = _GetHostSettings(record.HostName);
		for (int i = 0; i < settings.SharedFolders.Count; i++)
		{
			if (settings.SharedFolders[i].ShareName == record.ShareName)
			{
				settings.SharedFolders.RemoveAt(i);
				break;
			}
		}
		_SaveHostSettings(settings);
	}

	/// <summary>
	/// Returns quietly if the package is already installed. If the user declines the offer to
	/// install it, nothing else happens.
	/// </summary>
	public void EnsureSharingTools(RemoteHostSettings hostSettings, bool isKernelMode)
	{
		TestableLinuxPackage package = isKernelMode ? LinuxPackages.SMBMounterSysFile : LinuxPackages.SMBMounterSharedObject;

		PackageInstaller installer = new PackageInstaller(hostSettings, _services);
		string missingList;
		if (installer.IsPackageInstalled(package, out missingList))
			return;

		if (MessageDialogs.AskYesNo(hostSettings.HostName + " is missing " + package.UserFriendlyName + ", a tool required to setup sharing. Do you want to try auto-installing it now?"))
			installer.InstallPackagesInteractive(new LinuxPackage[] { package }, null);
	}

	/// <summary>
	/// Offers any existing share whose folder is a case-insensitive string prefix of localPath. If
	/// none is chosen, it asks for a new share and saves it right away, then asks for a mount point
	/// on the host. Cancelling the mount dialog leaves the new share saved. Errors are shown to the
	/// user and give false.
	/// </summary>
	public bool ShareFolder(string localPath, RemoteHostSettings hostSettings)
	{
		try
		{
			SharedWindowsFolder existing = null;
			if (localPath != null)
			{
				foreach (var win in _services.PathMapper.SharedWindowsFolders)
				{
					if (localPath.StartsWith(win.FolderPath, StringComparison.InvariantCultureIgnoreCase))
					{
						bool result = MessageDialogs.AskYesNo(string.Format("Use {0} already shared as '{1}' instead of sharing a new folder?", win.FolderPath, win.ShareName));
						if (result)
						{
							existing = win;
							break;
						}
					}
				}
			}
			if (existing == null)
			{
				var dlg = new NewSharedFolderForm(localPath);
				if (dlg.ShowModal() != DialogResult.OK)
					return false;
				existing = dlg.SelectedFolder;
				AddSharedFolder(existing);
			}
			{
				var cfg = new NewMountPointForm(existing, this);
				cfg.RemoteMachineName = hostSettings.HostName;
				cfg.HostSettings = hostSettings;
				if (cfg.ShowModal() != DialogResult.OK)
					return false;

				AddMountedFolder(cfg.HostName, existing.ShareName, cfg.MountPoint, cfg.HostAddress);
				return true;
			}
		}
		catch (Exception ex)
		{
			MessageDialogs.HandleException(ex);
			return false;
		}
	}

	/// <summary>
	/// Lets the user share a directory of the remote machine (or one of its parents) over Samba
	/// and reach it from Windows; the new mount is saved. False when the user cancels or it fails.
	/// </summary>
	public bool ConfigureLinuxShare(string remotePath, RemoteHostSettings hostSettings)
	{
		try
		{
			var dlg = new ConnectShareDialog(this);
			dlg.RemoteMachineName = hostSettings.HostName;
			dlg.RemoteHost = hostSettings;
			dlg.SetMountedPath(remotePath);
			if (dlg.ShowModal() != DialogResult.OK)
				return false;
			// The dialog's record replaces any share of the same name on its host and overwrites
			// that host's credentials.
			SaveSharedUnixFolder(dlg.MountEntry);
			return true;
		}
		catch (Exception ex)
		{
			MessageDialogs.HandleException(ex);
			return false;
		}
	}

	/// <summary>
	/// Same flow as ConfigureLinuxShare, but the dialog opens with the share that matches the given
	/// Windows path already selected.
	/// </summary>
	internal bool EditSharedFolder(string localPath, RemoteHostSettings hostSettings)
	{
		try
		{
			var dlg = new ConnectShareDialog(this);
			dlg.RemoteMachineName = hostSettings.HostName;
			dlg.RemoteHost = hostSettings;
			dlg.SelectByWindowsPath(localPath);
			if (dlg.ShowModal() != DialogResult.OK)
				return false;
			SaveSharedUnixFolder(dlg.MountEntry);
			return true;
		}
		catch (Exception ex)
		{
			MessageDialogs.HandleException(ex);
			return false;
		}
	}

	/// <summary>
	/// Stage labels for the progress display in CheckDirectoryMapping. VerifyMapping reports
	/// completion through the same progress object.
	/// </summary>
	static readonly string[] TestingStages = new string[] {
		"Writing a test file from Windows...",
		"Reading the file from Linux...",
		"Deleting the file...",
	};

	/// <summary>
	/// Caches an object serialized as XML and reloads it whenever the file's last-write time
	/// differs from the one last seen. A missing or unreadable file gives a new T. Changes to Value
	/// stay in memory until Save, and are dropped if the file changes on disk before then.
	/// </summary>
	private class XmlStore<T> where T : class, new()
	{
		private T _value;
		private string _fileName;
		private DateTime _lastWriteTime;

		public T Value
		{
			get
			{
				// A missing file is recorded as DateTime.MinValue, so a store whose file never
				// appears keeps returning the same new object instead of making another each time.
				if (_value == null || _lastWriteTime != GetLastWriteTime(_fileName))
				{
					try
					{
						if (File.Exists(_fileName))
							_value = XmlTools.LoadObject<T>(_fileName);
						else
							_value = new T();
					}
					catch
					{
						_value = new T();
					}
					_lastWriteTime = GetLastWriteTime(_fileName);
				}
				return _value;
			}
		}

		private static DateTime GetLastWriteTime(string fileName)
		{
			try
			{
				if (File.Exists(fileName))
					return File.GetLastWriteTime(fileName);
				return DateTime.MinValue;
			}
			catch
			{
				return DateTime.MinValue;
			}
		}

		public XmlStore(string fileName)
		{
			this._fileName = fileName;
		}

		public XmlStore(string directory, string fileName)
			: this(Path.Combine(directory, fileName))
		{
		}

		/// <summary>
		/// Records the new write time after saving, so the next read of Value does not reload this
		/// store's own write. Failure gives false.
		/// </summary>
		public bool Save()
		{
			try
			{
				XmlTools.SaveObject(_value, _fileName);
				_lastWriteTime = GetLastWriteTime(_fileName);
				return true;
			}
			catch
			{
				return false;
			}
		}
	}

	/// <summary>
	/// One mount of a Windows share on a host, with the address the host uses to reach this
	/// machine.
	/// </summary>
	public class MountInfo
	{
		public string HostName;
		public string ShareName;
		public string MountPoint;
		public string AddressForLocalMachine;
	}

	/// <summary>
	/// A flat view of one host share, carrying the host-wide SMB credentials so one record can be
	/// saved back as is.
	/// </summary>
	public class SharedFolderRecord
	{
		public string HostName;
		public string ShareName;
		public string FolderPath;
		public string LocalNetworkDrive;
		public string UserName;
		public byte[] EncryptedPassword;

		public string UncPath
		{
			get { return string.Format(@"\\{0}\{1}", HostName, ShareName); }
		}

		/// <summary>
		/// Makes the same choice as MapUnixPathToWindows: the drive letter when set, otherwise the
		/// UNC path.
		/// </summary>
		public string EffectivePath
		{
			get
			{
				if (string.IsNullOrEmpty(LocalNetworkDrive))
					return UncPath;
				return LocalNetworkDrive;
			}
		}
	}

	/// <summary>
	/// Maps host path prefixes, each ending in "/", to Windows roots, as built by GetPathMapping.
	/// </summary>
	public class PathMapping
	{
		Dictionary<string, string> _mappedPaths;

		public PathMapping(Dictionary<string, string> mappedPaths)
		{
			this._mappedPaths = mappedPaths;
		}

		public string ToWindowsPath(string path)
		{
			try
			{
				if (path == null)
					return null;

				string bestKey = null;
				foreach (KeyValuePair<string, string> kv in this._mappedPaths)
				{
					// Appending "/" lets an exact mount-point path match a key that ends in "/".
					// The longest matching key wins, so the deepest mount is used.
					if ((path + "/").StartsWith(kv.Key) && (bestKey == null || kv.Key.Length > bestKey.Length))
						bestKey = kv.Key;
				}
				// Example: key "/mnt/p/" maps to "C:\Proj". "/mnt/p/src/a.c" becomes
				// "C:\Proj\src\a.c". "/mnt/p" cuts at Min(6, 7) = 6, leaving an empty tail, and
				// the trimmed result is "C:\Proj". No match or any exception gives null.
				if (bestKey != null)
					return (this._mappedPaths[bestKey] + "\\" + path.Substring(Math.Min(path.Length, bestKey.Length)).Replace('/', '\\')).TrimEnd('\\');
			}
			catch
			{
			}
			return null;
		}
	}
}
