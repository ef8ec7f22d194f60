/*
 * Converts between byte arrays and structure values by copying the bytes through a temporary
 * unmanaged buffer and letting the runtime marshaler lay out the fields. The constructor fixes the
 * target type and caches its marshaled size, which Size exposes so callers can step through
 * consecutive records.
 */
using System;
using System.Runtime.InteropServices;

internal class StructMarshaler : IBinaryDecoder
{
	public StructMarshaler(Type type)
	{
		this.type = type;
		this.size = Marshal.SizeOf(type);
	}

	public int Size => this.size;

	public object Decode(byte[] data, int offset)
	{
		return StructMarshaler.DecodeStruct(data, this.type, offset);
	}

	private static object DecodeStruct(byte[] data, Type type, int offset)
	{
		IntPtr up = Marshal.AllocHGlobal(Marshal.SizeOf(type));
        // Reads exactly the marshaled size of the type starting at offset, so data must hold that
        // many bytes from there.
        Marshal.Copy(data, offset, up, Marshal.SizeOf(type));
        object result = Marshal.PtrToStructure(up, type);
        Marshal.FreeHGlobal(up);
		return result;
	}

	public static byte[] Serialize(object value)
	{
		IntPtr up = Marshal.AllocHGlobal(Marshal.SizeOf(value));
        Marshal.StructureToPtr(value, up, false);
        byte[] array = new byte[Marshal.SizeOf(value)];
        Marshal.Copy(up, array, 0, array.Length);
        Marshal.FreeHGlobal(up);
		return array;
	}

	private Type type;

	private readonly int size;
}
