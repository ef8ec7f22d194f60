/*
 * Records per remote host which directories are excluded, as registry values named after the
 * directory under a key for the host name. When that key can't be opened, every call does nothing
 * and IsExcluded returns false.
 */
using ZalmeZa.Commands;
using Microsoft.Win32;

class ExcludedDirsRegistry
{
	RegistryKey db;
	public ExcludedDirsRegistry(RemoteHostSettings connSettings)
	{
		try
		{
			if (RemoteHostSettings.IsValid(connSettings))
				db = HostHelpers.OpenKernelRegistryKey(@"Wizards\Linux\ExcludedRemoteDirs\" + connSettings.HostName, true);
		}
		catch { }
	}

	public void SetExcluded(string dir, bool exclude)
	{
		if (db == null || dir == null)
			return;
		try
		{
			if (exclude)
				db.SetValue(dir, 1);
			else if (db.GetValue(dir) != null)
				db.DeleteValue(dir);
		}
		catch { }
	}

	public bool IsExcluded(string dir)
	{
		if (db == null || dir == null)
			return false;
		try
		{
			object val = db.GetValue(dir);
			// Only a nonzero integer value counts as excluded.
			if (val is int)
				return ((int)val) != 0;
			else
				return false;
		}
		catch { return false; }
	}
}
