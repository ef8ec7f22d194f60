/*
 * Reads back the byte layout that ObjectSerializer writes, filling a type's public instance fields
 * in reflection order from a moving offset. Deserialize builds the root with DeserializeObject,
 * which hands each field to DeserializeValue. DeserializeValue recurses into nullables, arrays and
 * nested objects and calls the Read helpers, which advance the shared offset. The reads check the
 * remaining length first and throw CorruptBlockException on short or invalid data.
 */
using System;
using System.Linq;
using System.Text;
using System.Reflection;

public static class RawBlockReader
{
	public class CorruptBlockException : Exception
	{
		public CorruptBlockException() : base("Raw block corrupt") { }
	}

	/// <summary>
	/// The offset is passed by value, so the caller does not learn how many bytes were consumed.
	/// </summary>
	public static _Ty Deserialize<_Ty>(byte[] data, int offset = 0, ObjectSerializer.SerializerOptions options = ObjectSerializer.SerializerOptions.None) => (_Ty)DeserializeObject(data, typeof(_Ty), ref offset, options);

	public static string ReadString(byte[] data, ref int offset)
	{
		if (offset + 4 > data.Length)
			throw new CorruptBlockException();
		int length = BitConverter.ToInt32(data, offset);
		offset += 4;
		// The length must fit in the bytes after the prefix. A prefix of 10 with only 6 bytes left
		// throws instead of reading past the end.
		if (length < 0 || length > data.Length - offset)
			throw new CorruptBlockException();
		var result = Encoding.UTF8.GetString(data, offset, length);
		offset += length;
		return result;
	}

	public static int ReadInt32(byte[] data, ref int offset)
	{
		if (offset + 4 > data.Length)
			throw new CorruptBlockException();
		int result = BitConverter.ToInt32(data, offset);
		offset += 4;
		return result;
	}

	public static long ReadInt64(byte[] data, ref int offset)
	{
		if (offset + 8 > data.Length)
			throw new CorruptBlockException();
		long result = BitConverter.ToInt64(data, offset);
		offset += 8;
		return result;
	}

	static object DeserializeObject(byte[] data, Type type, ref int offset, ObjectSerializer.SerializerOptions options)
	{
		if (type.IsArray)
			return DeserializeValue(data, type, ref offset, type.Assembly, options);
		// The type needs a parameterless constructor. Its fields are then read strictly in
		// GetFields order, which must match the writer's order.
		object result = Activator.CreateInstance(type);
		foreach (var field in type.GetFields())
			if(!field.IsStatic)
				field.SetValue(result, DeserializeValue(data, field.FieldType, ref offset, type.Assembly, options));
		return result;
	}

	private static object DeserializeValue(byte[] data, Type type, ref int offset, Assembly ownAssembly, ObjectSerializer.SerializerOptions options)
	{
		if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
		{
			if (offset >= data.Length)
				throw new CorruptBlockException();
			if (data[offset++] == 0)
				return null;
			return DeserializeValue(data, Nullable.GetUnderlyingType(type), ref offset, ownAssembly, options);
		}
		// This mirrors the writer: with NullableReferences, a zero flag byte yields null, and any
		// other value means the data follows.
		if (type.IsClass && (options & ObjectSerializer.SerializerOptions.NullableReferences) != 0)
		{
			if (offset >= data.Length)
				throw new CorruptBlockException();
			if (data[offset++] == 0)
				return null;
		}
		if (type == typeof(string))
			return RawBlockReader.ReadString(data, ref offset);
		else if (type == typeof(int))
			return RawBlockReader.ReadInt32(data, ref offset);
		else if (type == typeof(uint))
			return (uint)RawBlockReader.ReadInt32(data, ref offset);
		else if (type == typeof(ulong))
			return (ulong)RawBlockReader.ReadInt64(data, ref offset);
		else if (type == typeof(long))
			return RawBlockReader.ReadInt64(data, ref offset);
		else if (type == typeof(bool))
		{
			if (offset >= data.Length)
				throw new CorruptBlockException();
			return data[offset++] != 0;
		}
		else if (type == typeof(byte))
		{
			if (offset >= data.Length)
				throw new CorruptBlockException();
			return data[offset++];
		}
		else if (type.IsEnum)
			return RawBlockReader.ReadInt32(data, ref offset);
		else if (type.IsArray)
		{
			int count = RawBlockReader.ReadInt32(data, ref offset);
			// A count larger than the remaining byte count is rejected before the array is
			// allocated. For example, a count of 1000 with 10 bytes left throws.
			if (count < 0 || count > data.Length - offset)
				throw new CorruptBlockException();
			var array = (Array)type.GetConstructor(new Type[] { typeof(int) }).Invoke(new object[] { count });
			// Byte arrays are copied in one block rather than element by element.
			if (type == typeof(byte[]))
			{
				Array.Copy(data, offset, array, 0, count);
				offset += count;
			}
			else
				for (var index = 0; index < count; index++)
				{
					var element = RawBlockReader.DeserializeValue(data, type.GetElementType(), ref offset, ownAssembly, options);
					array.SetValue(element, index);
				}
			return array;
		}

		else if (type.Assembly == ownAssembly || type.GetCustomAttributes(typeof(SerializableAttribute), false).FirstOrDefault() != null)
			return DeserializeObject(data, type, ref offset, options);

		throw new Exception("Unsupported type: " + type);
	}
}
