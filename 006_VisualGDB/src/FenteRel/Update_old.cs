/*
 * Loads C++ formatting settings from a registry key under the current user into a settings object
 * through reflection, and reloads them when a native change notification reports that values in
 * the key were written. The constructor walks the struct fields under the Formatting field, reads
 * each SettingNameAttribute name from the key, converts the value and writes it back through the
 * chain of enclosing structs, recording which fields were found. A watcher is opened only if at
 * least one value was loaded, and Refresh re-reads only after the watcher's event has fired.
 * FastDependencyDatabase keeps a case-insensitive map from paths to timestamps and stores it in a
 * binary file whose header holds a signature, a record count and source and state flags; MarkDirty
 * changes only those header flags, and the loading constructor reads no records from a file
 * flagged incomplete or with errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Threading;
using FenteRel;


public partial class FormattingRegistrySettings
{
    #region Dynamic notification stuff
    /// <summary>
    /// Holds an opened registry key handle and an auto-reset event that Windows signals when a
    /// value in that key is written; the key handle is released only by the finalizer.
    /// </summary>
    private class RegistryChangeWatcher
    {
        [Flags()]
        public enum RegistryChangeFilter : uint
        {
            Name2 = 0x00000001,
            Attributes = 0x00000002,
            LastSet = 0x00000004,
            Security = 0x00000008
        }

        /// <summary>
        /// With fAsynchronous set, a registration signals the event once, on the next change, so it
        /// must be renewed after each signal.
        /// </summary>
        [DllImport("Advapi32.dll")]
        static extern int RegNotifyChangeKeyValue(UIntPtr hKey, bool bWatchSubtree, 
            RegistryChangeFilter dwNotifyFilter, SafeWaitHandle hEvent, bool fAsynchronous);

        public static UIntPtr HKeyCurrentUser = new UIntPtr(0x80000001u);
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int RegOpenKeyEx(UIntPtr hKey, string lpSubkey, int options, int sam, out UIntPtr phkResult);
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern int RegCloseKey(UIntPtr hKey);

        UIntPtr _Key;
        EventWaitHandle _Handle;

        public RegistryChangeWatcher(UIntPtr hKey, EventWaitHandle h)
        {
            _Key = hKey;
            _Handle = h;
        }

        ~RegistryChangeWatcher()
        {
            if (_Key != UIntPtr.Zero)
                RegCloseKey(_Key);
        }

        /// <summary>Checks if the key has been modified since the last check and re-arms the notification</summary>
        public bool TryConsumeChange()
        {
            // A zero timeout polls without blocking, and because the event is auto-reset, a
            // successful wait also clears it before the notification is armed again.
            if (!_Handle.WaitOne(0, false))
                return false;
            RegNotifyChangeKeyValue(_Key, false, RegistryChangeFilter.LastSet, _Handle.SafeWaitHandle, true);
            return true;
        }

        /// <summary>
        /// Returns null when the key cannot be opened or the notification cannot be registered, so
        /// a null watcher means no reloading.
        /// </summary>
        internal static RegistryChangeWatcher Open(string path)
        {
            // Notify access is the only right RegNotifyChangeKeyValue needs on the key.
            const int KEY_NOTIFY = 0x10;
            UIntPtr hkey;
            if (0 != RegOpenKeyEx(HKeyCurrentUser, path, 0, KEY_NOTIFY, out hkey))
                return null;

            try
            {
                var handle = new EventWaitHandle(false, EventResetMode.AutoReset);
                if (0 != RegNotifyChangeKeyValue(hkey, false, RegistryChangeFilter.LastSet, handle.SafeWaitHandle, true))
                    return null;

                var rv = new RegistryChangeWatcher(hkey, handle);
                // Zeroing the local hands the key to the watcher, so the finally block closes it
                // only on the failure paths.
                hkey = UIntPtr.Zero;
                return rv;
            }
            finally
            {
                if (hkey != UIntPtr.Zero)
                    RegCloseKey(hkey);
            }
        }
    }
    #endregion

	/// <summary>
	/// dtinfo is the root object whose Formatting field receives the values; when the key is
	/// missing nothing is loaded and no watcher is created.
	/// </summary>
	public FormattingRegistrySettings(string path, object dtinfo, bool forInitialLoad)
	{
		_RegistryPath = path;
		_ForInitialLoad = forInitialLoad;
		var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path);
		if (key == null)
			return;
		LoadFields(key, dtinfo, typeof(CppLanguageService.CppLanguageServiceSettings).GetField("Formatting"));
		key.Close();
		// Keys with no matching values never keep a native handle open.
		if (_TrackedRegistrySettings.Count > 0)
			regWatcher = RegistryChangeWatcher.Open(path);
	}

	/// <summary>
	/// Cheap to call often, since it returns at once without a signalled change. Re-reading only
	/// overwrites fields whose values still exist, so a deleted value leaves the earlier setting
	/// and its tracking entry in place, and any failure keeps the previously loaded values.
	/// </summary>
	public void Refresh(object dtinfo)
	{
		if (regWatcher == null || !regWatcher.TryConsumeChange())
			return; //Only do this if the registry watcher has detected a change in the key

        try
        {
			var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_RegistryPath);
			if (key != null)
				LoadFields(key, dtinfo, typeof(CppLanguageService.CppLanguageServiceSettings).GetField("Formatting"));
			key.Close();
        }
        catch { }
	}

	/// <summary>
	/// allAttributes is the chain of fields from the root object down to the struct holding the
	/// fields being scanned; for example, a nested struct S inside Formatting gives S's fields the
	/// chain [Formatting, S].
	/// </summary>
	private void LoadFields(Microsoft.Win32.RegistryKey key, object parent, System.Reflection.FieldInfo parentField, params System.Reflection.FieldInfo[] inheritedAttributes)
	{
		var allAttributes = inheritedAttributes.Concat(new[] { parentField }).ToArray();
		foreach (var field in parentField.FieldType.GetFields())
		{
			// Non-enum value types from the parent struct's assembly or the
			// StatementFormattingSettings assembly are treated as nested groups; primitives, enums
			// and other types are leaf settings.
			if (field.FieldType.IsValueType && (field.FieldType.Assembly == parentField.FieldType.Assembly || field.FieldType.Assembly == typeof(CppEngine.Statements.StatementFormattingSettings).Assembly) && !field.FieldType.IsEnum)
			{
				//This is a composite field, e.g. FormattingSettings. Scan its fields
				LoadFields(key, parent, field, allAttributes);
				continue;
			}

			var rAttributes = field.GetCustomAttributes(typeof(SettingNameAttribute), false);
			// If a field carries several setting names, each one present in the key is applied in
			// turn, so the last present one decides the value and the recorded name.
			foreach (var ro in rAttributes)
			{
				var r = ro as SettingNameAttribute;
				var value = key.GetValue(r.SettingName);
				if (value != null)
				{
                    ApplyRegistryValue(parent, allAttributes, field, value);
					// A value that failed to convert is still recorded here, so IsLoaded reports
					// it as loaded.
					_TrackedRegistrySettings[field] = r.SettingName;
				}
			}			
		}
	}

	/// <summary>
	/// Stores a registry value into a settings field. The settings are structs held by value, so
	/// the structs along the path are read from parent one by one, the field is set in the
	/// innermost one, and the changed copies are written back up the path. A value that does not
	/// convert to the field's type leaves the field as it was.
	/// </summary>
	private static void ApplyRegistryValue(object parent, FieldInfo[] path, FieldInfo field, object value)
	{
		object converted;
		try
		{
			converted = ConvertRegistryValue(value, field.FieldType);
		}
		catch (Exception)
		{
			return;
		}

		// holders[0] is the root and holders[i + 1] the value read through path[i]; for structs
		// GetValue returns boxed copies. With path [Formatting, S], holders is [parent, boxed
		// Formatting, boxed S], the field is set in holders[2], then S is stored into holders[1]
		// and Formatting into parent.
		var holders = new object[path.Length + 1];
		holders[0] = parent;
		for (int i = 0; i < path.Length; i++)
			holders[i + 1] = path[i].GetValue(holders[i]);
		field.SetValue(holders[path.Length], converted);
		// Writing back from the inside out matters: storing an outer copy first would save a
		// struct that lacks the inner change.
		for (int i = path.Length - 1; i >= 0; i--)
			path[i].SetValue(holders[i], holders[i + 1]);
	}

	/// <summary>
	/// Registry values come as DWORDs or strings: enums take either their number or their name,
	/// booleans a nonzero number or "true", and other types go through their usual conversion.
	/// </summary>
	private static object ConvertRegistryValue(object value, Type type)
	{
		// A string is parsed as a member name ignoring case; a number becomes the enum value even
		// if no named member has it.
		if (type.IsEnum)
			return value is string name ? Enum.Parse(type, name, true) : Enum.ToObject(type, Convert.ToInt64(value));
		if (type == typeof(bool))
		{
			// Only "1" or "true" in any case count as true; any other string is false.
			if (value is string text)
				return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
			return Convert.ToInt64(value) != 0;
		}
		// A failed conversion throws, and ApplyRegistryValue then leaves the field unchanged.
		return Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
	}

	public bool IsLoaded(FieldInfo f)
	{
		return _TrackedRegistrySettings.ContainsKey(f);
	}

	string _RegistryPath;
    RegistryChangeWatcher regWatcher;
    bool _ForInitialLoad;

    /// <summary>
    /// Maps each field found in the key to the value name it came from; entries are added but never
    /// removed.
    /// </summary>
    Dictionary<FieldInfo, string> _TrackedRegistrySettings = new Dictionary<FieldInfo, string>();
}

namespace FenteRel
{
    /// <summary>
    /// File layout: the signature bytes, a 32-bit record count and 32-bit flags, then per record a
    /// 32-bit UTF-8 byte length, the path bytes and a 64-bit DateTime.ToBinary value, all in the
    /// machine's byte order.
    /// </summary>
    public class FastDependencyDatabase
    {
        private const string Signature = "XXBUILDDEPDATA\0";
        private DependencyRecordSource _PresentSourcesAndFlags;

        /// <summary>
        /// Appending keeps existing records and adds the new ones at the end without checking for
        /// duplicate paths; otherwise the file is truncated. The header is rewritten last with the
        /// summed count, so a file with 3 records appended with 2 gets a count of 5.
        /// </summary>
        public void Save(string fileName, bool append, bool clearDirtyFlag)
        {
            using(var f = new System.IO.FileStream(fileName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite))
            {
                int originalRecords = 0;
                DependencyRecordSource flags = DependencyRecordSource.None;
                // Starts zeroed, so a fresh file first gets a placeholder header that is
                // overwritten at the end.
                var signature = new byte[Signature.Length + 8];

                if (append && f.Length > 0)
                {
                    if (f.Read(signature, 0, signature.Length) != signature.Length)
                        throw new Exception("Failed to read" + fileName);
                    if (System.Text.Encoding.UTF8.GetString(signature, 0, Signature.Length) != Signature)
                        throw new Exception("Signature mismatch for " + fileName);

                    originalRecords = System.BitConverter.ToInt32(signature, Signature.Length);
                    flags = (DependencyRecordSource)System.BitConverter.ToInt32(signature, Signature.Length + 4);
                    // This clears only the IsIncomplete set by MarkDirty; HasErrors stays.
                    if (clearDirtyFlag)
                        flags &= ~DependencyRecordSource.IsIncomplete;
                    f.Position = f.Length;
                }
                else
                {
                    f.SetLength(0);
                    f.Write(signature, 0, signature.Length);
                }

                foreach (var kv in _Records)
                {
                    var path = System.Text.Encoding.UTF8.GetBytes(kv.Key);
                    f.Write(System.BitConverter.GetBytes(path.Length), 0, 4);
                    f.Write(path, 0, path.Length);
                    f.Write(System.BitConverter.GetBytes(kv.Value.ToBinary()), 0, 8);
                }

                f.Position = 0;
                System.Text.Encoding.UTF8.GetBytes(Signature).CopyTo(signature, 0);
                System.BitConverter.GetBytes(originalRecords + _Records.Count).CopyTo(signature, Signature.Length);
                // Stored flags and this instance's flags are merged, so in-memory state such as
                // IsConflicting or HasErrors reaches the file.
                System.BitConverter.GetBytes((int)flags | (int)_PresentSourcesAndFlags).CopyTo(signature, Signature.Length + 4);
                f.Write(signature, 0, signature.Length);
            }
        }

        protected readonly Dictionary<string, DateTime> _Records = new Dictionary<string, DateTime>(StringComparer.InvariantCultureIgnoreCase);
        private readonly DateTime SourceDirectoryMarker = DateTime.FromBinary(67663); //Arbitrary date to mark the source directories

        public FastDependencyDatabase(DependencyRecordSource source)
        {
            _PresentSourcesAndFlags = source;
        }

        /// <summary>
        /// A missing file is created empty and left so. If the header already had IsIncomplete,
        /// meaning no Save cleared an earlier MarkDirty, or markFailed is set, HasErrors is added,
        /// and the loading constructor will then read no records.
        /// </summary>
        public static void MarkDirty(string fileName, bool propagatePreviousDirtyToFail, bool markFailed = false)
        {
            using (var f = new System.IO.FileStream(fileName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite))
            {
                var signature = new byte[Signature.Length + 8];
                if (f.Length == 0)
                    return;			
                if (f.Read(signature, 0, signature.Length) != signature.Length)
                    throw new Exception("Failed to read" + fileName);
                if (System.Text.Encoding.UTF8.GetString(signature, 0, Signature.Length) != Signature)
                    throw new Exception("Signature mismatch for " + fileName);

                var flags = (DependencyRecordSource)System.BitConverter.ToInt32(signature, Signature.Length + 4);
                if ((flags & DependencyRecordSource.IsIncomplete) != 0 || markFailed)
                    flags |= DependencyRecordSource.HasErrors;
                flags |= DependencyRecordSource.IsIncomplete;

                System.BitConverter.GetBytes((int)flags).CopyTo(signature, Signature.Length + 4);
                f.Position = 0;
                f.Write(signature, 0, signature.Length);
            }
        }
        /// <summary>Loads the source dependency database</summary>
        public FastDependencyDatabase(string fileName)
        {
            // LoadFailed stays set when the read is short or the signature differs; otherwise the
            // stored flags replace it, and records are read only if neither IsIncomplete nor
            // HasErrors is stored.
            _PresentSourcesAndFlags = DependencyRecordSource.LoadFailed;
            using(var f = System.IO.File.OpenRead(fileName))
            {
                var allData = new byte[f.Length];
                if (f.Read(allData, 0, allData.Length) != allData.Length)
                    return;

                if (System.Text.Encoding.UTF8.GetString(allData, 0, Signature.Length) != Signature)
                    return;

                int ptr = Signature.Length;
                int recordNum = System.BitConverter.ToInt32(allData, ptr);
                _PresentSourcesAndFlags = (DependencyRecordSource)System.BitConverter.ToInt32(allData, ptr + 4);
                if((_PresentSourcesAndFlags & (DependencyRecordSource.IsIncomplete | DependencyRecordSource.HasErrors)) != 0)
                    return;

                ptr += 8;

                // Records go through AddRecord, so a path stored twice with different timestamps,
                // as appended saves can produce, marks the database conflicting and keeps the
                // first timestamp.
                for (int i = 0; i < recordNum; i++)
                {
                    int len = System.BitConverter.ToInt32(allData, ptr);
                    ptr += 4;
                    string fname = System.Text.Encoding.UTF8.GetString(allData, ptr, len);
                    ptr += len;
                    long timestamp = System.BitConverter.ToInt64(allData, ptr);
                    ptr += 8;

                    AddRecord(fname, DateTime.FromBinary(timestamp));
                }	

                // Bytes left after the counted records throw instead of yielding a partial
                // database.
                if (ptr != allData.Length)
                    throw new Exception("Mismatching length of " + fileName);
            }
        }

        /// <summary>
        /// Paths compare ignoring case. The first timestamp wins: the same timestamp again changes
        /// nothing, and a different one only sets IsConflicting, which makes IsValid false.
        /// </summary>
        public void AddRecord(string path, DateTime timestamp)
        {
            DateTime previousTimestamp;
            if (_Records.TryGetValue(path, out previousTimestamp) && previousTimestamp != timestamp) //Can happen with order-only dependences
            {
                _PresentSourcesAndFlags |= DependencyRecordSource.IsConflicting;
                return;
            }
            _Records[path] = timestamp;
        }
        /// <summary>
        /// Directories are stored as ordinary records with the sentinel timestamp, which is how
        /// AllData and SourceDirectories tell them apart.
        /// </summary>
        public void AddSourceDirectory(string sourceDirectory)
        {
            AddRecord(sourceDirectory, SourceDirectoryMarker);
        }
        public void MarkInvalid()
        {
            _PresentSourcesAndFlags |= DependencyRecordSource.HasErrors;
        }
        /// <summary>
        /// Only the four state flags matter; the tool bits and HasSourceDirectoryList do not affect
        /// validity.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return 0 == (_PresentSourcesAndFlags & (DependencyRecordSource.IsIncomplete | DependencyRecordSource.IsConflicting | DependencyRecordSource.HasErrors | DependencyRecordSource.LoadFailed));
            }
        }
        public IEnumerable<KeyValuePair<string, DateTime>> AllData 
        { 
            get 
            { 
                return _Records.Where((kv) => (kv.Value != SourceDirectoryMarker)); 
            } 
        }
        public IEnumerable<string> SourceDirectories 
        { 
            get 
            { 
                return _Records.Where((kv) => (kv.Value == SourceDirectoryMarker)).Select((kv) => kv.Key); 
            }
        }
        public DependencyRecordSource PresentSourcesAndFlags { get { return _PresentSourcesAndFlags; } }
        /// <summary>
        /// Low bits name the tools that contributed records; the high bits are state flags kept in
        /// the same header word.
        /// </summary>
        [Flags]
        public enum DependencyRecordSource
        {
            None = 0,
            Compiler = 1, Linker = 2, Librarian = 4, CustomTool = 8, FileTransfer = 16,
            IsIncomplete = 0x40000000, IsConflicting = 0x20000000,  HasErrors = 0x10000000, LoadFailed = 0x8000000,
            HasSourceDirectoryList = 0x4000000
        }
    }
}

public class FileDependencyDatabase : FastDependencyDatabase
{
    public FileDependencyDatabase(DependencyRecordSource source) : base(source) { }

    /// <summary>Adds a previously unscanned file to the database</summary>
    public void AddFileRecord(string fileName, bool failIfFileDoesNotExist = false, DateTime? timestamp = null)
    {
        // A path already present, compared ignoring case, is skipped before any disk access, so
        // its earlier timestamp stays.
        if (_Records.ContainsKey(fileName)) //Don't generate too many I/O calls		
            return;

        // Without failIfFileDoesNotExist, a missing file is still added with whatever
        // GetLastWriteTime returns for it; an explicit timestamp skips the disk read.
        if (failIfFileDoesNotExist && !System.IO.File.Exists(fileName))
            return;

        AddRecord(fileName, timestamp.HasValue ? timestamp.Value : System.IO.File.GetLastWriteTime(fileName));
    }
}
