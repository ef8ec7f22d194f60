using System;
using Microsoft.Win32;

namespace VisualGDB.WPF.Wizards
{
	/// <summary>
	/// Base of the choices a wizard page remembers between runs (e.g. the last build system):
	/// the public fields of the derived object are read from a per-user registry key when it is
	/// made and written back by Save. Fields still at their default value are not stored.
	/// </summary>
	public abstract class SettingsStore
	{
		const string BasePath = @"SOFTWARE\Dravidor\VisualGDB\";
		readonly string _KeyPath;

		/// <summary>
		/// Set while the object holding the default values is made, so it does not read the
		/// registry.
		/// </summary>
		[ThreadStatic]
		static bool _CreatingDefaults;

		protected SettingsStore(string subPath)
		{
			_KeyPath = BasePath + subPath;
			if (_CreatingDefaults)
				return;
			try
			{
				using (var key = Registry.CurrentUser.OpenSubKey(_KeyPath))
					RegistrySettingsBinder.LoadFromReg(this, key, GetType().Assembly);
			}
			catch (Exception)
			{
				// Unreadable preferences leave the defaults in place.
			}
		}

		public void Save()
		{
			object defaults;
			_CreatingDefaults = true;
			try
			{
				defaults = Activator.CreateInstance(GetType(), true);
			}
			finally
			{
				_CreatingDefaults = false;
			}
			using (var key = Registry.CurrentUser.CreateSubKey(_KeyPath))
				RegistrySettingsBinder.SaveToReg(this, key, GetType().Assembly, defaults);
		}
	}
}
