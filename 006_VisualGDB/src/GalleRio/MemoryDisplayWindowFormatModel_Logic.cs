/*
 * Display format of a memory window: element width and number style, plus a text format.
 */
using System;

namespace GalleRio
{
	public enum MemoryWindowDataWidth { None, OneByte, TwoBytes, FourBytes, EightBytes, Float, Double }
	public enum MemoryWindowDataFormat { Hexadecimal, Signed, Unsigned }
	public enum MemoryWindowTextFormat { None, ANSI, Unicode }

	public struct MemoryWindowFormat
	{
		public MemoryWindowDataWidth DataWidth;
		public MemoryWindowDataFormat DataFormat;
		public MemoryWindowTextFormat TextFormat;
	}
}
