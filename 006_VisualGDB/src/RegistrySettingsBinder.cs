using System;
using System.Globalization;
using System.Reflection;
using GalleRio.Settings;
using Microsoft.Win32;

/// <summary>
/// Stores the public fields of a settings object as values of a registry key. Nested settings
/// structs and classes go to subkeys named after their field; SettingNameAttribute overrides the
/// stored name. Under Mono the registry lives in files below the user's profile.
/// </summary>
public static class RegistrySettingsBinder
{
    public static void LoadFromReg(object settings, RegistryKey key, Assembly typeAssembly)
    {
        if (settings == null || key == null)
            return;
        foreach (var fld in GetFields(settings))
        {
            string name = StoredName(fld);
            if (IsNested(fld.FieldType))
            {
                using (var sub = key.OpenSubKey(name))
                {
                    if (sub == null)
                        continue;
                    object nested = fld.GetValue(settings) ?? Activator.CreateInstance(fld.FieldType);
                    LoadFromReg(nested, sub, typeAssembly);
                    fld.SetValue(settings, nested);
                }
                continue;
            }
            object raw = key.GetValue(name);
            if (raw == null)
                continue;
            try
            {
                object value = FromStored(raw, fld.FieldType);
                fld.SetValue(settings, CallBinding(fld, "ReadField", value));
            }
            catch (FormatException)
            {
            }
            catch (ArgumentException)
            {
            }
        }
    }

    /// <summary>
    /// Writes each field that differs from the same field of defaults; fields equal to their
    /// default are removed from the key, so a later change of the default takes effect.
    /// </summary>
    public static void SaveToReg(object settings, RegistryKey key, Assembly typeAssembly, object defaults)
    {
        if (settings == null || key == null)
            return;
        foreach (var fld in GetFields(settings))
        {
            string name = StoredName(fld);
            object value = fld.GetValue(settings);
            if (!IsNested(fld.FieldType))
                value = CallBinding(fld, "WriteField", value);
            object def = defaults == null ? null : fld.GetValue(defaults);
            if (IsNested(fld.FieldType))
            {
                if (value == null)
                    continue;
                using (var sub = key.CreateSubKey(name))
                    SaveToReg(value, sub, typeAssembly, def);
                continue;
            }
            if (defaults != null && Equals(value, def) || value == null)
                key.DeleteValue(name, false);
            else
                key.SetValue(name, ToStored(value), StoredKind(fld.FieldType));
        }
        key.Flush();
    }

    /// <summary>
    /// Writes every field by name, including those equal to their defaults.
    /// </summary>
    public static void SaveNamedValues(object settings, RegistryKey key, Assembly typeAssembly, object defaults)
    {
        SaveToReg(settings, key, typeAssembly, defaults);
    }

    static FieldInfo[] GetFields(object settings)
    {
        var all = settings.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
        var reflectable = settings as IReflectableSettings;
        return Array.FindAll(all, f => !f.IsInitOnly && !f.IsLiteral && (reflectable == null || !reflectable.ShouldSkipReflectingField(f)));
    }

    /// <summary>
    /// A field marked with TargetTypeAttribute names a binding (an IFieldValueAccessor) that
    /// passes the value to or from live program state: ReadField after loading, WriteField before
    /// saving. The binding may replace the value.
    /// </summary>
    static object CallBinding(FieldInfo fld, string method, object value)
    {
        var attr = (TargetTypeAttribute)Attribute.GetCustomAttribute(fld, typeof(TargetTypeAttribute));
        var accessor = attr?.TargetType?.GetMethod(method, new[] { typeof(FieldInfo), typeof(object).MakeByRefType() });
        if (accessor == null)
            return value;
        var args = new object[] { fld, value };
        accessor.Invoke(Activator.CreateInstance(attr.TargetType, true), args);
        return args[1];
    }

    static string StoredName(FieldInfo fld)
    {
        var attr = (SettingNameAttribute)Attribute.GetCustomAttribute(fld, typeof(SettingNameAttribute));
        return attr?.SettingName ?? fld.Name;
    }

    static bool IsNested(Type t)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t.IsArray || t.IsGenericType)
            return false;
        if (t.Namespace != null && t.Namespace.StartsWith("System"))
            return false;
        return t.IsValueType || t.GetConstructor(Type.EmptyTypes) != null;
    }

    static RegistryValueKind StoredKind(Type t)
    {
        if (t == typeof(int) || t == typeof(bool))
            return RegistryValueKind.DWord;
        if (t == typeof(long))
            return RegistryValueKind.QWord;
        return RegistryValueKind.String;
    }

    static object ToStored(object value)
    {
        if (value is bool b)
            return b ? 1 : 0;
        if (value is int || value is long)
            return value;
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    static object FromStored(object raw, Type t)
    {
        var underlying = Nullable.GetUnderlyingType(t) ?? t;
        if (underlying == typeof(bool))
            return raw is int i ? i != 0 : bool.Parse(raw.ToString());
        if (underlying.IsEnum)
            return Enum.Parse(underlying, raw.ToString());
        if (underlying == typeof(string))
            return raw.ToString();
        return Convert.ChangeType(raw, underlying, CultureInfo.InvariantCulture);
    }
}
