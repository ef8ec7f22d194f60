/*
 * Declares plain data holders: screen metrics, a project descriptor with nested item, entry, flag
 * and marker types, a grid size, an optional flag and a set of shared default settings. None of
 * them has methods, and every field is public.
 */
using System;

[Serializable]
public struct ScreenMetrics
{
	public int Dpi;
	public int Scale;
	public int Depth;
	public int Flags;
	public int Left;
	public int Top;
	public int Right;
}

public partial struct ProjectDescriptor
{
	/// <summary>
	/// Copying this struct copies only the references in Tags, Entries and Items, so two copies
	/// share the same arrays and a change through one is seen by the other.
	/// </summary>
	public string[] Tags;
	public ProjectDescriptor.EntryInfo[] Entries;
	public ProjectDescriptor.ModeFlags Mode;
	public string Path;
	public int Version;
	public ProjectDescriptor.ItemInfo[] Items;

	[Flags]
	public enum ModeFlags : int
	{
		None = 0,
		Read2 = 1,
		Write = 2,
		Execute = 4,
	}

	public struct ItemInfo
	{
		public string Name;
		public string Title;
		public string Description;
		public LanguageTokenType Owner;
		public int Size;
		public int Index;
	}

	public static class Markers
	{
		/// <summary>
		/// These are char constants, so Zero has character code 48, not the integer value 0.
		/// </summary>
		public const char Zero = '0';
		public const char One = '1';
		public const char Two = '2';
		public const char Three = '3';
	}

	public struct EntryInfo
	{
		public string Key;
		public string[] Values;
	}
}

public struct GridSize
{
	public int Width;
	public int Height;
}

public struct OptionalFlag
{
	/// <summary>
	/// Value and IsSet are independent fields, and nothing here keeps IsSet consistent with whether
	/// Value holds a number.
	/// </summary>
	public int? Value;
	public bool IsSet;
}

/// <summary>
/// These static fields are not readonly, start at 0 until assigned, and are shared by all code
/// using the class, so any assignment changes them for every reader.
/// </summary>
internal class DefaultSettings2
{
	public static int DefaultTimeout;
	public static int MaxRetries;
	public static int BufferSize;
	public static int PollInterval;
	public static int RetryDelay;
	public static int QueueLimit;
	public static int ThreadCount;
	public static int PortNumber;
	public static int ChunkSize;
	public static int HeaderSize;
	public static int FooterSize;
	public static int WindowWidth;
}
