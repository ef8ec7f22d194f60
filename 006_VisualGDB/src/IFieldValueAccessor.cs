/*
 * Reads and writes a reflected field's value, with the value passed by reference both ways.
 */
using System.Reflection;

public interface IFieldValueAccessor
{
	void ReadField(FieldInfo field, ref object value);
	void WriteField(FieldInfo field, ref object value);
}
