/*
 * Wraps one registry key that the constructor opens through HostHelpers.OpenKernelRegistryKey. If
 * that open throws, key stays null: readers then return null, the caller's default or an empty
 * array, and writers do nothing. SetValue and SetDefaultValue swallow every exception, and a null
 * value deletes the entry instead of storing it.
 */
using System;
using Microsoft.Win32;

class RegistryStore
{
    public readonly RegistryKey key;

    public RegistryStore(string keyName)
    {
        try
        {
            // Forward slashes become backslashes before opening, so "a/b" opens "a\b".
            key = HostHelpers.OpenKernelRegistryKey(keyName.Replace('/', '\\'), true);
        }
        catch
        {
        }
    }

    public void SetValue(string name, object value)
    {
        try
        {

            // A null name is ignored, while a null value deletes the named value rather than
            // writing it.
            if (key != null && name != null)
                if (value == null)
                    key.DeleteValue(name);
                else
                    key.SetValue(name, value);

        }
        catch
        {
        }
    }

    public void SetDefaultValue (object value)
    {
        try
        {
            if (key != null)
                if (value == null)
                    key.DeleteValue(null);
                else
                    key.SetValue(null, value);
        }
        catch
        {
        }
    }

    public object GetValue(string name)
    {
        if (key == null || name == null)
            return null;

        return key.GetValue(name);
    }

    public int GetIntValue(string name, int defaultValue)
    {
        if (key == null || name == null)
            return defaultValue;

        var v = key.GetValue(name);
        // Only a boxed int counts, so a stored string "5" still yields defaultValue.
        if (!(v is int))
            return defaultValue;

        return (int)v;
    }

    public object GetDefaultValue()
    {
        if (key == null)
            return null;

        return key.GetValue(null);
    }

    internal bool DeleteValue(string propName)
    {
        if (key == null)
            return false;
        // Returns false when the key is missing or DeleteValue throws, for example when no value
        // has that name.
        try
        {
            key.DeleteValue(propName);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public string[] GetValueNames()
    {
        if (key == null)
            return new string[0];

        try
        {
            var rs = key.GetValueNames();
            if (rs == null)
                return new string[0];

            return rs;
        }
        catch
        {
            return new string[0];
        }
    }
}
