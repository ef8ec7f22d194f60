/*
 * Writes an object graph to bytes with reflection and stores no type or field names, so a reader
 * must walk the same types in the same order. Serialize starts the recursion at the root, and
 * WriteValue chooses an encoding from the declared type and the runtime value. It recurses into
 * nullable values, arrays and public instance fields. Integers go through BitConverter, so they
 * are stored in the machine's byte order.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;

public class ObjectSerializer
{
	[Flags]
	public enum SerializerOptions
	{
		None = 0,
		NullableReferences = 1,
	}

	static void WriteString(Stream stream, string value)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(value);
		StreamExtensions.WriteBytes(stream, BitConverter.GetBytes(bytes.Length));
		StreamExtensions.WriteBytes(stream, bytes);
	}

	static void WriteValue(Stream stream, object value, Assembly ownAssembly, Type type, SerializerOptions options)
	{
		// A Nullable value gets a flag byte: 0 for null, or 1 followed by the value encoded by its
		// boxed runtime type.
		if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
		{
			if (value == null)
				StreamExtensions.WriteBytes(stream, new byte[] { 0 });
			else
			{
				StreamExtensions.WriteBytes(stream, new byte[] { 1 });
				ObjectSerializer.WriteValue(stream, value, ownAssembly, value.GetType(), options);
			}
			return;
		}

		// With NullableReferences, every class-typed value gets the same flag byte, and that
		// includes strings and arrays.
		if (type.IsClass && (options & SerializerOptions.NullableReferences) != 0)
		{
			if (value == null)
			{
				StreamExtensions.WriteBytes(stream, new byte[] { 0 });
				return;
			}
			else
				StreamExtensions.WriteBytes(stream, new byte[] { 1 });
		}

		// Without that option, only null strings and null byte arrays are tolerated, and they are
		// written as empty ones. For example, a null string becomes the four zero bytes of a zero
		// length.
		if (value == null)
		{
			if (type == typeof(string))
				value = "";
			else if (type == typeof(byte[]))
				value = new byte[0];
			else
				throw new Exception("Could not obtain default value for the null field of type "+type);
		}

		if (value is string stringValue)
			WriteString(stream, stringValue);
		else if (value is int intValue)
			StreamExtensions.WriteBytes(stream, BitConverter.GetBytes(intValue));
		else if (value is uint uintValue)
			StreamExtensions.WriteBytes(stream, BitConverter.GetBytes(uintValue));
		else if (value is ulong ulongValue)
			StreamExtensions.WriteBytes(stream, BitConverter.GetBytes(ulongValue));
		else if (value is long longValue)
			StreamExtensions.WriteBytes(stream, BitConverter.GetBytes(longValue));
		else if (value is bool boolValue)
			StreamExtensions.WriteBytes(stream, new byte[] { boolValue ? (byte)1 : (byte)0 });
		else if (type.IsEnum)
			StreamExtensions.WriteBytes(stream, BitConverter.GetBytes(Convert.ToInt32(value)));
		else if (value is byte[] bytes)
		{
			int length = bytes.Length;
			StreamExtensions.WriteBytes(stream, BitConverter.GetBytes(length));
			StreamExtensions.WriteBytes(stream, bytes);
		}
		else if (value is Array array)
		{
			int count = array.Length;
			var elementType = type.GetElementType();
			StreamExtensions.WriteBytes(stream, BitConverter.GetBytes(count));
			for (int index = 0; index < count; index++)
				ObjectSerializer.WriteValue(stream, array.GetValue(index), ownAssembly, elementType, options);
		}

		else if (type.Assembly == ownAssembly || type.GetCustomAttributes(typeof(SerializableAttribute), false).FirstOrDefault() != null)
		{
			foreach (var field in type.GetFields())
				if(!field.IsStatic)
					ObjectSerializer.WriteValue(stream, field.GetValue(value), ownAssembly, field.FieldType, options);
		}

		else
			throw new Exception("Unsupported type: "+type);
	}

	public static byte[] Serialize(object obj, SerializerOptions options = SerializerOptions.None)
	{
		using (MemoryStream stream = new MemoryStream())
		{
			ObjectSerializer.WriteValue(stream, obj, obj.GetType().Assembly, obj.GetType(), options);
			return stream.ToArray();
		}
	}
}
