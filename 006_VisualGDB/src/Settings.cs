/*
 * Each class ties one field to a piece of application state through IFieldValueAccessor. ReadField
 * takes the incoming boxed value and, if it has the expected type, pushes it into a flag, a
 * session value, a registry store or a host option. WriteField does nothing except in
 * SharedIntSettingBinding.
 */
using System.Reflection;
using System.Windows;

class BoolOptionBinding : IFieldValueAccessor
{
	public void WriteField(FieldInfo fi, ref object val)
	{ }
	public void ReadField(FieldInfo fi, ref object val)
	{
		// Values of any other type, including null, are ignored, so a mismatched value leaves the
		// flag unchanged.
		if (val is bool)
			DebugOutputFlags.SetBackupMakefiles((bool)val, true);
	}
}

class AlternateBoolOptionBinding : IFieldValueAccessor
{
	public void WriteField(FieldInfo fi, ref object val)
	{ }
	public void ReadField(FieldInfo fi, ref object val)
	{
		if (val is bool)
			DebugOutputFlags.SetVerbose((bool)val, true);
	}
}

class SharedIntSettingBinding : IFieldValueAccessor
{
	public void WriteField(FieldInfo fi, ref object val)
	{
		// Fills val from the same static that ReadField sets, so this is the only binding that
		// works in both directions.
		val = GdbSession.BreakInDelay;
	}

	public void ReadField(FieldInfo fi, ref object val)
	{
		if (val is int)
			GdbSession.BreakInDelay = (int)val;
	}
}

class MaxMakefileItemsPerLineBinding : IFieldValueAccessor
{
	public void WriteField(FieldInfo fi, ref object val)
	{
	}

	public void ReadField(FieldInfo fi, ref object val)
	{
		// A new RegistryStore is created on every call, and the boxed int is passed through
		// unchanged as the stored value.
		if (val is int)
			new RegistryStore("Settings").SetValue("MaxMakefileItemsPerLine", val);
	}
}

class SecondIntOptionBinding : IFieldValueAccessor
{
	public void WriteField(FieldInfo fi, ref object val)
	{
	}

	public void ReadField(FieldInfo fi, ref object val)
	{
		if (val is int)
			HostHelpers.AppServices.HostConnectionFactory.Options.SecondValue = (int)val;
	}
}

class FirstIntOptionBinding : IFieldValueAccessor
{
	public void WriteField(FieldInfo fi, ref object val)
	{
	}

	public void ReadField(FieldInfo fi, ref object val)
	{
		if (val is int)
			HostHelpers.AppServices.HostConnectionFactory.Options.FirstValue = (int)val;
	}
}

class BoolTriggerBinding : IFieldValueAccessor
{
	public void WriteField(FieldInfo fi, ref object val)
	{
	}

	public void ReadField(FieldInfo fi, ref object val)
	{
		// The bool's value itself is unused, so true and false both trigger a refresh; the call is
		// skipped when ProjectRegistry is null.
		if (val is bool)
			HostHelpers.AppServices.ProjectRegistry?.Refresh();
	}
}

class ActionTriggerBinding : IFieldValueAccessor
{
	public void WriteField(FieldInfo fi, ref object val)
	{
	}

	public void ReadField(FieldInfo fi, ref object val)
	{
		// There is no type check here, so any value, including null, runs static initialization.
		HostHelpers.InitializeStatics();
	}
}
