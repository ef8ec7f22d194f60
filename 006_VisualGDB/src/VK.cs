/*
 * Wraps a source index so callers can query parsed translation units by file location, and defines
 * the value types and remoting helpers that travel with those queries. Most session methods follow
 * one pattern: open a unit with OpenUnit, return early when it is null, query it, then release the
 * COM engine in a finally block or wrap it in Guard. TableReader drives a native stream in two
 * steps, first sizing and then reading, and decodes the packed records it returns. Remoted objects
 * derive from a base class whose lease never expires, so they stay reachable until Dispose
 * disconnects them.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Collections.Generic;
using CppEngine;
using Dravidor;
using MeldeTia.Tools;
using System.Text;
using System.IO;

public class TranslationUnitSession : SourceIndex
{
	/// <summary>
	/// Changes only the cache settings and flags of the current global options, then reapplies the
	/// whole set. When evict is true, Flag1 is added to the Flag2 that is always set.
	/// </summary>
	public void Configure(int generation, int maxItems, int expirySeconds, bool evict, ParseFlags flags = ParseFlags.Default)
	{
		GlobalOptions options = GlobalOptions.Current;
		options.Cache = new CacheOptions
		{
			Generation = generation,
			MaxItems = maxItems,
			ExpirySeconds = expirySeconds,
			Eviction = evict ? Capabilities2.Flag1 | Capabilities2.Flag2 : Capabilities2.Flag2
		};
		options.Flags = flags;
		ApplyOptions(options, true, false);
	}

	public KeyValuePair<FileLocation, LoadOptions>[] GetEntries(string fileName) => GetDependencies(fileName, false);

	public InclusionCheckResult CheckInclusion(FileLocation info, string text, bool skipOtherIncludes)
	{
		return base.CheckInclusion(info, text, skipOtherIncludes);
	}

	/// <summary>
	/// Asks for the unit's status with the second argument false and discards the unit. Any
	/// exception is swallowed, so a failure here is silent.
	/// </summary>
	public void Invalidate(FileLocation info, bool force)
	{
		IVersionControlService engine = null;
		try
		{
			engine = OpenUnit(info);
			if (engine == null)
				return;
			IDebugHost2 unit;
			engine.GetStatus(TranslationUnitFlags.IncludeCodeCompletionResults, false, out unit);
		}
		catch { }
		finally
		{
			if (engine != null)
				Marshal.ReleaseComObject(engine);
		}
	}

	internal TranslationUnitSession(INativeIndexFactory host, string directory, string[] includeDirectories, string[] arguments, string toolchainPath, bool background)
		: base(host, directory, includeDirectories, arguments, toolchainPath, background)
	{
	}

	public IComFolderItems CompleteAt(FileLocation info, string symbol, int line, int column)
	{
		var engine = OpenUnit(info);
		if (engine == null)
			return null;
		IDebugHost2 tu;
		// The engine is released in finally, but the returned unit is not. If OpenUnit returns
		// null, null is returned above before the try.
		engine.GetStatus(TranslationUnitFlags.DetailedPreprocessingRecord, true, out tu);
		try
		{
			return tu.Evaluate(symbol, line + 1, column + 1);
		}
		finally
		{
			Marshal.ReleaseComObject(engine);
		}
	}

	/// <summary>
	/// Returns null when the lookup yields no entry array, rather than building an empty location.
	/// </summary>
	public ClangLocationInfo GetCursor(FileLocation info, string symbol, int line, int column, string filePath)
	{
		BrowserIndexData seek = GetCursor(info, symbol, line, column, true, true, null);
		if (seek.Entries == null)
			return null;

		return new ClangLocationInfo(seek, filePath, line, column);
	}

	public IComFolderItems GetResults(FileLocation fileInfo)
	{
		var engine = OpenUnit(fileInfo);
		if (engine == null)
			return null;
		IDebugHost2 tu;
		engine.GetStatus(TranslationUnitFlags.DetailedPreprocessingRecord, true, out tu);
		try
		{
			return tu.GetState();
		}
		finally
		{
			Marshal.ReleaseComObject(tu);
		}
	}

	/// <summary>
	/// Blocks the calling thread until IndexingGate is signalled.
	/// </summary>
	public void WaitForIdle()
	{
		IndexingGate.WaitOne();
	}

	/// <summary>
	/// Returns an empty array both when no unit opens and when the query gives no enumerator.
	/// Otherwise it copies each item by index into an array sized from GetCount.
	/// </summary>
	public Diagnostic[] GetDeclarations(FileLocation fileInfo)
	{
		var eng = OpenUnit(fileInfo);
		try
		{
			if (eng == null)
				return new Diagnostic[0];
			using (var project = Guard<INativeProjectEngine>(eng.Query((UnitQueryMode)TranslationUnitFlags.IncludeCodeCompletionResults, 0, null)))
			using (var items = Guard<IComEnumerator>(project.Target.Handle))
			{
				if (items == null)
					return new Diagnostic[0];

				int count = items.Target.GetCount();
				Diagnostic[] result = new Diagnostic[count];
				for (int i = 0; i < count; i++)
					result[i] = items.Target.GetItem(i);

				return result;
			}
		}
		finally
		{
			if (eng != null)
				Marshal.ReleaseComObject(eng);
		}
	}

	/// <summary>
	/// Any exception gives null, just as a missing unit or missing data does. The result array is
	/// sized from the reader's Size and then filled in one ReadMemory call.
	/// </summary>
	public SourceToken[] GetReferences(FileLocation fileInfo, string text)
	{
		try
		{
			using (var eng = Guard<IVersionControlService>(OpenUnit(fileInfo)))
			{
				if (eng == null)
					return null;
				using (var project = Guard<INativeProjectEngine>(eng.Target.Query((UnitQueryMode)TranslationUnitFlags.IncludeCodeCompletionResults, 0, null)))
				using (var dt = Guard<IComMemoryReader>(project.Target.GetItems(text, 0, int.MaxValue)))
				{
					if (dt == null)
						return null;
					SourceToken[] result = new SourceToken[dt.Target.Size];
					dt.Target.ReadMemory(result, result.Length);
					return result;
				}
			}
		}
		catch { }
		return null;
	}

	/// <summary>
	/// The engine is released in finally, but the unit is handed to the caller unreleased.
	/// </summary>
	public IDebugHost2 GetHandle(FileLocation fileInfo, TranslationUnitFlags flags = TranslationUnitFlags.IncludeCodeCompletionResults)
	{
		IVersionControlService eng = null;
		try
		{
			eng = OpenUnit(fileInfo);
			if (eng == null)
				return null;
			IDebugHost2 unit;
			eng.GetStatus(flags, true, out unit);
			return unit;
		}
		finally
		{
			if (eng != null)
				Marshal.ReleaseComObject(eng);
		}
	}

	/// <summary>
	/// Uses the same pattern as GetReferences, but with line ranges: null on failure, otherwise an
	/// array sized by Size and filled by ReadRanges.
	/// </summary>
	public IntRange[] GetIncludes(FileLocation fileInfo, string text)
	{
		try
		{
			using (var eng = Guard<IVersionControlService>(OpenUnit(fileInfo)))
			{
				if (eng == null)
					return null;
				using (var project = Guard<INativeProjectEngine>(eng.Target.Query((UnitQueryMode)TranslationUnitFlags.IncludeCodeCompletionResults, 0, null)))
				using (var lines = Guard<IComRangeReader>(project.Target.GetRanges(text)))
				{
					if (lines == null)
						return null;

					IntRange[] result = new IntRange[lines.Target.Size];
					lines.Target.ReadRanges(result, result.Length);
					return result;
				}
			}
		}
		catch { }
		return null;
	}

	public void SetOptions(FileLocation fileInfo, string name, string value, bool enabled, List<SourceIndex.SearchMatch2> matches)
	{
	}

	public string GetVersion()
	{
		return ComHandle.GetVersion();
	}

	/// <summary>
	/// Performs the same status query as Invalidate, then turns auto-commit off on the engine.
	/// Errors are swallowed.
	/// </summary>
	public void CloseFile(FileLocation info)
	{
		IVersionControlService engine = null;
		try
		{
			engine = OpenUnit(info);
			if (engine == null)
				return;
			IDebugHost2 unit;
			engine.GetStatus(TranslationUnitFlags.IncludeCodeCompletionResults, false, out unit);
			engine.SetAutoCommit(false);
		}
		catch { }
		finally
		{
			if (engine != null)
				Marshal.ReleaseComObject(engine);
		}
	}

	/// <summary>
	/// Blocks until the handle returned by GetWaitHandle(true) is signalled.
	/// </summary>
	public void WaitForPending()
	{
		GetWaitHandle(true).WaitOne();
	}

	/// <summary>
	/// Passes the flag and the value to the engine's SetRemoteUrl, silently ignoring a missing unit
	/// or any exception.
	/// </summary>
	public void SetFlag(FileLocation info, string value, int flag = 0)
	{
		IVersionControlService engine = null;
		try
		{
			engine = OpenUnit(info);
			if (engine == null)
				return;
			engine.SetRemoteUrl(flag, value);
		}
		catch { }
		finally
		{
			if (engine != null)
				Marshal.ReleaseComObject(engine);
		}
	}

	public class ReparseRequest
	{
		public ProcessFlags Options;
		public int Line;
		public int Column;
		public bool IsPinned;
	}

	public delegate IDisposable DisposableFactory(string name);
}

[Serializable]
public struct FileLocation
{
	internal readonly string FilePath;
	internal readonly uint Offset;
	public readonly string Tag;
	/// <summary>
	/// An Offset equal to this value marks a location as unset; see IsUnset.
	/// </summary>
	private const uint InvalidFileId = uint.MaxValue;

	internal FileLocation(string file, uint id, string compilationToolset = null)
	{
		FilePath = file;
		Offset = id;
		Tag = compilationToolset;
	}

	public bool IsUnset { get { return Offset == InvalidFileId; } }
	public override string ToString() => FilePath;
	/// <summary>
	/// With localNames set, only the file name is kept, so src/a.cpp becomes a.cpp. If GetFileName
	/// throws, the full path is returned instead.
	/// </summary>
	public string FormatPath(bool localNames)
	{
		if(!localNames)
			return FilePath;
		try
		{
			return Path.GetFileName(FilePath);
		}
		catch
		{
			return FilePath;
		}
	}
	public bool HasPath => !string.IsNullOrEmpty(FilePath);
}

[Serializable]
public struct SymbolReference
{
	public readonly Priority5 Target;
	public readonly string Label;
	/// <summary>
	/// Excluded from serialization, so a copy sent across a boundary arrives with Owner null, which
	/// is also what the constructor sets.
	/// </summary>
	[NonSerialized]
	internal BrowserSession Owner;

	public SymbolReference(Priority5 snapshot, string relPath = null)
	{
		Target = snapshot;
		Owner = null;
		Label = relPath;
	}
}

public class MarhalByRefByRemotingProxy : MarshalByRefObject, IDisposable
{
	/// <summary>
	/// Returning null gives the remoting lease no expiry, so the object lives until Dispose
	/// disconnects it.
	/// </summary>
	public override object InitializeLifetimeService()
	{
		return null;
	}

	public virtual void Dispose()
	{
		RemotingServices.Disconnect(this);
	}
}

public class TableReader : MarhalByRefByRemotingProxy
{
	IDebugStreamWriter m_Buffer;
	/// <summary>
	/// Each record holds four 32-bit fields: a start, a length, and the byte offset and length of
	/// its text in the macro buffer.
	/// </summary>
	const int InputRecordSize = 16;

	internal TableReader(IDebugStreamWriter buffer)
	{
		m_Buffer = buffer;
	}

	/// <summary>
	/// Copy reports only the record count and the size of the extra buffer. The code then allocates
	/// both buffers and Read fills them. With zero records, it returns null and sets the macro
	/// buffer to null; three records give a 48-byte result.
	/// </summary>
	public byte[] ReadBlock(string fileType, byte[] fileContents, int nExpandedMacroFromIndex, int nExpandedMacroToIndex, ref int pOutputBufferSize, out byte[] pMacroOutputBuffer, int iExtraFlags = 0)
	{
		int recordCount, additionalBufferLength;
		m_Buffer.Copy(fileType, fileContents, fileContents.Length, nExpandedMacroFromIndex, nExpandedMacroToIndex, (LexFlags)iExtraFlags, pOutputBufferSize, out recordCount, out additionalBufferLength);
		pMacroOutputBuffer = null;
		if (recordCount == 0)
			return null;
		byte[] result = new byte[recordCount * InputRecordSize];
		pMacroOutputBuffer = new byte[additionalBufferLength];
		m_Buffer.Read(result, recordCount, pMacroOutputBuffer, additionalBufferLength, out pOutputBufferSize);
		return result;
	}

	public bool IsOpen
	{
		get{ return m_Buffer.IsValid; }
	}

	/// <summary>
	/// Disconnects from remoting first, then releases the native buffer and drops the reference.
	/// </summary>
	public override void Dispose()
	{
		base.Dispose();
		Marshal.ReleaseComObject(m_Buffer);
		m_Buffer = null;
	}

	public void WriteContents(string text)
	{
		// Encodes as UTF-8; a null text throws before anything is written.
		var buf = Encoding.UTF8.GetBytes(text ?? throw new ArgumentNullException("fileContents"));
		m_Buffer.Write(buf, buf.Length);
	}

	public struct Token
	{
		public int Start, Length;
		public string Text;

		public int End => Start + Length;
	}

	public static IEnumerable<Token> ReadEntries(byte[] pBufferData, byte[] pMacroData)
	{
		// Yields nothing unless both buffers are present.
		if(pBufferData == null || pMacroData == null)
			yield break;

		uint MacroLength = (uint)pMacroData.Length;

		for(int CurrentElementID = 0; CurrentElementID < pBufferData.Length / InputRecordSize; CurrentElementID++)
		{
			// Records are read from the end of the buffer backwards. With 50 bytes there are 3
			// records at positions 34, 18 and 2, so the first 2 bytes are never read.
			int BasePos = pBufferData.Length - (CurrentElementID + 1) * InputRecordSize;
			uint offset = BitConverter.ToUInt32(pBufferData, BasePos + 8);
			uint length = BitConverter.ToUInt32(pBufferData, BasePos + 12);
			// Skips any record whose text slice would run past the macro buffer, instead of
			// throwing in GetString.
			if(offset > MacroLength || (offset + length) > MacroLength)
			{
				continue;
			}
			yield return new Token
			{
				Start = BitConverter.ToInt32(pBufferData, BasePos),
				Length = BitConverter.ToInt32(pBufferData, BasePos + 4),
				Text = Encoding.UTF8.GetString(pMacroData, (int)offset, (int)length)
			};
		}
	}
}
