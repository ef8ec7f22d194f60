/*
 * Copies the formatting values that Visual Studio keeps under a current-user registry key into the
 * matching fields of a settings object, and watches that key for later writes. The constructor
 * makes one pass over the Formatting field. It opens a change notifier only if that pass linked at
 * least one value. SynchronizeWithVsSettings repeats the pass only after the notifier reports a
 * change. LinkedParams lets the owner leave the linked fields out of its own reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Threading;


namespace CppLanguageService
{
	/// <summary>
	/// Synchronizes certain settings between VisualGDB and VS IntelliSense
	/// </summary>
	partial class RegistrySettingsSynchronizer
	{
		readonly string VsSettingsRegistryPath;
		readonly RegistryChangeNotifier FormattingChangeNotifier;	
		bool SyncFormattingToVsSettings;
		/// <summary>
		/// Holds each field filled from the registry along with the name of its registry value. A
		/// field set a second time simply overwrites its entry.
		/// </summary>
		readonly Dictionary<FieldInfo, string> LinkedParams = new Dictionary<FieldInfo, string>();
		public RegistrySettingsSynchronizer(string vsSettingsRegPath, object instance, bool syncFormattingToVSSettings)
		{
			VsSettingsRegistryPath = vsSettingsRegPath;
			SyncFormattingToVsSettings = syncFormattingToVSSettings;
			using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(vsSettingsRegPath))
			{
				// If the key is missing, no notifier is created, so every later
				// SynchronizeWithVsSettings call returns at once.
				if (key == null)
					return;

				SynchronizeVsSetFieldWithRegistry(key, instance, typeof(CppLanguageServiceSettings).GetField("Formatting"));
				key.Close();
			}

			if (LinkedParams.Count > 0)
				FormattingChangeNotifier = RegistryChangeNotifier.Create(vsSettingsRegPath);
		}

		public void SynchronizeWithVsSettings(object target)
		{
			// Check does not block. Most calls return here until Visual Studio writes a value
			// under the key. Errors during the reread are swallowed.
			if (FormattingChangeNotifier == null || !FormattingChangeNotifier.Check())
				return;
			try
			{
				using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(VsSettingsRegistryPath))
				{
					if (key != null)
						SynchronizeVsSetFieldWithRegistry(key, target, typeof(CppLanguageServiceSettings).GetField("Formatting"));

					key.Close();
				}
			}
			catch
			{
			}
		}

		void SynchronizeVsSetFieldWithRegistry(RegistryKey key, object target, FieldInfo fld, params FieldInfo[] leadingFields)
		{
			// The path grows with each level. The top call has [Formatting], and a nested struct
			// field S inside it passes [Formatting, S] to its own children.
			FieldInfo[] prefixes = leadingFields.Concat(new FieldInfo[] { fld }).ToArray();
			foreach (FieldInfo x in fld.FieldType.GetFields())
			{
				// This descends only into struct types from the parent's assembly or from the
				// engine's assembly. Ints and bools are value types from the runtime's own
				// assembly, so they fall through to the attribute check.
				if (x.FieldType.IsValueType && (x.FieldType.Assembly == fld.FieldType.Assembly || x.FieldType.Assembly == typeof(CppEngine.Statements.StatementFormattingSettings).Assembly) && !x.FieldType.IsEnum)
				{
					SynchronizeVsSetFieldWithRegistry(key, target, x, prefixes);
					continue;
				}

				foreach (object obj in x.GetCustomAttributes(typeof(LinkedVsIntelliSensePropertyAttribute), false))
				{
					string name = (obj as LinkedVsIntelliSensePropertyAttribute).RegistryValueName;
					object value = key.GetValue(name);
					// A missing registry value leaves the field unchanged and unrecorded, so the
					// owner keeps reflecting it.
					if (value != null)
					{
						this.SetValue(target, prefixes, x, value);
						LinkedParams[x] = name;
					}
				}
			}
		}

		public bool ShouldSkipReflectingField(FieldInfo fld)
		{
			return LinkedParams.ContainsKey(fld);
		}

		class RegistryChangeNotifier
		{
			public readonly static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
			const int KEY_NOTIFY = 0x0010;

			[Flags]
			public enum RegChangeFlags : uint
			{
				Name = 0x0001,
				Attributes = 0x0002,
				LastSet = 0x0004,
				Security = 0x0008,
			};

			private UIntPtr _RegistryHandle;
			private EventWaitHandle _NotificationHandle;

			[DllImport("Advapi32.dll")]
			private static extern int RegNotifyChangeKeyValue
			(
				UIntPtr hKey,
				bool watchSubtree,
				RegChangeFlags notifyFilter,
				Microsoft.Win32.SafeHandles.SafeWaitHandle hEvent,
				bool asynchronous
			);

			[DllImport("Advapi32.dll", CharSet = CharSet.Auto)]
			public static extern int RegOpenKeyEx(UIntPtr hKey, string subKey, int ulOptions, int samDesired, out UIntPtr hkResult);

			[DllImport("Advapi32.dll", SetLastError = true)]
			public static extern int RegCloseKey(UIntPtr hKey);

			private RegistryChangeNotifier(UIntPtr registryHandle, EventWaitHandle notificationHandle)
			{
				_RegistryHandle = registryHandle;
				_NotificationHandle = notificationHandle;
			}

			~RegistryChangeNotifier()
			{
				if (_RegistryHandle != UIntPtr.Zero)
					RegCloseKey(_RegistryHandle);
			}

			public bool Check()
			{
				if (!_NotificationHandle.WaitOne(0, false))
					return false;

				// The wait handle is auto-reset and each registration fires only once, so it must
				// be registered again to catch the next write.
				RegNotifyChangeKeyValue(_RegistryHandle, false, RegChangeFlags.LastSet, _NotificationHandle.SafeWaitHandle, true);
				return true;
			}

			internal static RegistryChangeNotifier Create(string RegistryPath)
			{
				UIntPtr registryHandle;
				// KEY_NOTIFY is the only access needed to watch the key. Any nonzero status means
				// failure, and null is returned.
				if (RegOpenKeyEx(HKEY_CURRENT_USER, RegistryPath, 0, KEY_NOTIFY, out registryHandle) != 0)
					return null;
				try
				{
					EventWaitHandle notificationHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
					if (RegNotifyChangeKeyValue(registryHandle, false, RegChangeFlags.LastSet, notificationHandle.SafeWaitHandle, true) != 0)
						return null;	
					RegistryChangeNotifier ret = new RegistryChangeNotifier(registryHandle, notificationHandle);
					// Ownership of the handle passes to the new instance, and zeroing it here
					// stops the finally block from closing it. The finalizer closes it later.
					registryHandle = UIntPtr.Zero;
					return ret;
				}
				finally
				{
					if (registryHandle != UIntPtr.Zero)
						RegCloseKey(registryHandle);
				}
			}
		}
	}
}
