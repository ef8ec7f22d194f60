/*
 * Loads libclang at run time and offers a small managed surface over its C interface: parsing a
 * file into a translation unit, walking cursors, reading names, locations and extents, listing
 * includes and code completion. EnsureLoaded must succeed before any wrapper is called. It opens
 * the first candidate library that loads, binds every function pointer into the static delegate
 * fields, and records a failure so later calls fail at once with the same message. The wrappers
 * turn managed strings into UTF-8 buffers on the unmanaged heap that are freed in finally blocks.
 * Every CXString clang returns is read through Take, which always disposes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// The few functions of libclang's C interface that the C++ engine parses with. The library is
/// found at run time (the one CPPENGINE_LIBCLANG names, else libclang.so or a versioned
/// libclang-NN.so.1 as Debian's libclang1-NN installs it, libclang.dylib or libclang.dll), so
/// any libclang from version 3.x on can serve. Strings cross as UTF-8.
/// </summary>
internal static partial class LibClang
{
	#region Records of the C interface
	/// <summary>
	/// Sequential layout lets these structs match clang's by-value records; reordering or retyping
	/// a field would garble every call that passes or returns one.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct CXString
	{
		/// <summary>
		/// Opaque to managed code; only clang_getCString and clang_disposeString read it.
		/// </summary>
		public IntPtr Data;
		public uint Flags;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CXCursor
	{
		/// <summary>
		/// Compared with the Cursor constants below to tell declarations, references and
		/// expressions apart.
		/// </summary>
		public int Kind;
		public int XData;
		public IntPtr Data0, Data1, Data2;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CXSourceLocation
	{
		public IntPtr Ptr0, Ptr1;
		public uint IntData;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CXSourceRange
	{
		public IntPtr Ptr0, Ptr1;
		public uint BeginIntData, EndIntData;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CXUnsavedFile
	{
		/// <summary>
		/// Both pointers come from ToUtf8, and Length counts the bytes of Contents without the
		/// terminating zero.
		/// </summary>
		public IntPtr Filename;
		public IntPtr Contents;
		public UIntPtr Length;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CXCompletionResult
	{
		public int CursorKind;
		public IntPtr CompletionString;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CXCodeCompleteResults
	{
		/// <summary>
		/// Points to NumResults consecutive CXCompletionResult records, which CodeComplete walks by
		/// stride.
		/// </summary>
		public IntPtr Results;
		public uint NumResults;
	}

	/// <summary>What a cursor visitor tells clang_visitChildren to do next.</summary>
	public enum ChildVisitResult
	{
		/// <summary>
		/// The numbers must equal clang's own enumerators, since clang reads the visitor's return
		/// value as an integer.
		/// </summary>
		Break = 0,
		Continue = 1,
		Recurse = 2,
	}

	// Cursor kinds (CXCursorKind) the engine tells apart.
	public const int CursorStructDecl = 2, CursorUnionDecl = 3, CursorClassDecl = 4, CursorEnumDecl = 5, CursorFieldDecl = 6,
		CursorEnumConstantDecl = 7, CursorFunctionDecl = 8, CursorVarDecl = 9, CursorParmDecl = 10, CursorTypedefDecl = 20,
		CursorCXXMethod = 21, CursorNamespace = 22, CursorConstructor = 24, CursorDestructor = 25, CursorConversionFunction = 26,
		CursorTemplateTypeParameter = 27, CursorNonTypeTemplateParameter = 28, CursorFunctionTemplate = 30, CursorClassTemplate = 31,
		CursorNamespaceAlias = 33, CursorTypeAliasDecl = 36,
		CursorTypeRef = 43, CursorTemplateRef = 45, CursorNamespaceRef = 46, CursorMemberRef = 47, CursorOverloadedDeclRef = 49, CursorVariableRef = 50,
		CursorNotImplemented = 71,
		CursorDeclRefExpr = 101, CursorMemberRefExpr = 102, CursorCallExpr = 103,
		CursorCompoundStmt = 202,
		CursorMacroDefinition = 501, CursorMacroExpansion = 502, CursorInclusionDirective = 503;

	// CXTranslationUnit_Flags used for the engine's parses.
	public const uint TUDetailedPreprocessingRecord = 0x01, TUIncomplete = 0x02, TUCacheCompletionResults = 0x08, TUKeepGoing = 0x200;

	// CXCodeComplete_Flags.
	public const uint CompleteIncludeMacros = 0x01, CompleteIncludeCodePatterns = 0x02, CompleteIncludeBriefComments = 0x04;

	// CXCompletionChunkKind values whose text the engine reads.
	public const int ChunkOptional = 0, ChunkTypedText = 1, ChunkText = 2, ChunkPlaceholder = 3, ChunkInformative = 4,
		ChunkCurrentParameter = 5, ChunkResultType = 15;
	#endregion

	#region Function types
	/// <summary>
	/// Every delegate is Cdecl, as libclang exports its functions, and each one mirrors the C
	/// signature of the function Bind attaches to it.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr CreateIndexFn(int excludeDeclarationsFromPCH, int displayDiagnostics);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void DisposeFn(IntPtr handle);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int ParseTranslationUnit2Fn(IntPtr index, IntPtr sourceFilename, IntPtr[] args, int numArgs, [In] CXUnsavedFile[] unsavedFiles, uint numUnsavedFiles, uint options, out IntPtr translationUnit);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate CXCursor TranslationUnitCursorFn(IntPtr translationUnit);
	/// <summary>
	/// Public so callers can supply visitors; the delegate must stay reachable for as long as clang
	/// may call it.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate ChildVisitResult CursorVisitor(CXCursor cursor, CXCursor parent, IntPtr clientData);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint VisitChildrenFn(CXCursor parent, CursorVisitor visitor, IntPtr clientData);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate CXString CursorStringFn(CXCursor cursor);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate CXCursor CursorCursorFn(CXCursor cursor);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint CursorUIntFn(CXCursor cursor);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CursorIntFn(CXCursor cursor);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint KindUIntFn(int kind);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate CXSourceLocation CursorLocationFn(CXCursor cursor);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate CXSourceRange CursorExtentFn(CXCursor cursor);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate CXSourceLocation RangeEndFn(CXSourceRange range);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void LocationFn(CXSourceLocation location, out IntPtr file, out uint line, out uint column, out uint offset);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate CXString FileNameFn(IntPtr file);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr GetCStringFn(CXString text);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void DisposeStringFn(CXString text);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr GetFileFn(IntPtr translationUnit, IntPtr fileName);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate CXSourceLocation LocationForOffsetFn(IntPtr translationUnit, IntPtr file, uint offset);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate CXCursor GetCursorFn(IntPtr translationUnit, CXSourceLocation location);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr CodeCompleteAtFn(IntPtr translationUnit, IntPtr fileName, uint line, uint column, [In] CXUnsavedFile[] unsavedFiles, uint numUnsavedFiles, uint options);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint NumChunksFn(IntPtr completionString);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int ChunkKindFn(IntPtr completionString, uint index);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate CXString ChunkTextFn(IntPtr completionString, uint index);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint CompletionPriorityFn(IntPtr completionString);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate CXString CompletionBriefCommentFn(IntPtr completionString);
	/// <summary>
	/// Clang calls this once for each file of the unit; the stack pointer and length describe how
	/// that file was included.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void InclusionVisitor(IntPtr includedFile, IntPtr inclusionStack, uint includeLength, IntPtr clientData);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void GetInclusionsFn(IntPtr translationUnit, InclusionVisitor visitor, IntPtr clientData);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate CXString GetVersionFn();
	#endregion

	/// <summary>
	/// Serializes loading so two threads never open or bind the library at the same time.
	/// </summary>
	static readonly object _LoadLock = new object();
	/// <summary>
	/// Zero until a library has been opened and bound; the wrappers call through the delegates
	/// without checking this.
	/// </summary>
	static IntPtr _Library;
	static string _LibraryPath;
	/// <summary>
	/// Once set, EnsureLoaded stops trying and rethrows its message on every later call.
	/// </summary>
	static Exception _LoadError;

	static CreateIndexFn _CreateIndex;
	static DisposeFn _DisposeIndex, _DisposeTranslationUnit, _DisposeCodeCompleteResults;
	static ParseTranslationUnit2Fn _ParseTranslationUnit2;
	static TranslationUnitCursorFn _GetTranslationUnitCursor;
	static VisitChildrenFn _VisitChildren;
	static CursorStringFn _GetCursorSpelling, _GetCursorUSR, _GetCursorDisplayName;
	static CursorCursorFn _GetCursorReferenced, _GetCursorDefinition, _GetCursorSemanticParent;
	static CursorUIntFn _IsCursorDefinition, _CXXMethodIsVirtual, _CXXMethodIsStatic;
	static CursorIntFn _CursorIsNull;
	static KindUIntFn _IsDeclaration;
	static CursorLocationFn _GetCursorLocation;
	static CursorExtentFn _GetCursorExtent;
	static RangeEndFn _GetRangeStart, _GetRangeEnd;
	static LocationFn _GetSpellingLocation;
	static FileNameFn _GetFileName;
	static GetCStringFn _GetCString;
	static DisposeStringFn _DisposeString;
	static GetFileFn _GetFile;
	static LocationForOffsetFn _GetLocationForOffset;
	static GetCursorFn _GetCursor;
	static CodeCompleteAtFn _CodeCompleteAt;
	static NumChunksFn _GetNumCompletionChunks;
	static ChunkKindFn _GetCompletionChunkKind;
	static ChunkTextFn _GetCompletionChunkText;
	static CompletionPriorityFn _GetCompletionPriority;
	static CompletionBriefCommentFn _GetCompletionBriefComment;
	static GetInclusionsFn _GetInclusions;
	static GetVersionFn _GetClangVersion;

	#region Loading
	/// <summary>
	/// dlopen and dlsym are declared from libdl.so.2 and from libc; the libc pair is used when the
	/// first library or its entry point cannot be found.
	/// </summary>
	[DllImport("libdl.so.2", EntryPoint = "dlopen")] static extern IntPtr dlopen2(string fileName, int flags);
	[DllImport("libdl.so.2", EntryPoint = "dlsym")] static extern IntPtr dlsym2(IntPtr handle, string symbol);
	[DllImport("libc", EntryPoint = "dlopen")] static extern IntPtr dlopenC(string fileName, int flags);
	[DllImport("libc", EntryPoint = "dlsym")] static extern IntPtr dlsymC(IntPtr handle, string symbol);
	[DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr LoadLibraryW(string fileName);
	[DllImport("kernel32", CharSet = CharSet.Ansi)] static extern IntPtr GetProcAddress(IntPtr module, string name);

	static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

	static IntPtr OpenLibrary(string path)
	{
		if (IsWindows)
			return LoadLibraryW(path);
		// RTLD_NOW resolves the library's symbols when it is opened, so a library that cannot be
		// resolved fails here instead of on a later call.
		const int RTLD_NOW = 2;
		try
		{
			return dlopen2(path, RTLD_NOW);
		}
		catch (DllNotFoundException)
		{
			return dlopenC(path, RTLD_NOW);
		}
		catch (EntryPointNotFoundException)
		{
			return dlopenC(path, RTLD_NOW);
		}
	}

	/// <summary>
	/// Reads _Library, so it only gives results after EnsureLoaded has stored a handle.
	/// </summary>
	static IntPtr FindSymbol(string name)
	{
		if (IsWindows)
			return GetProcAddress(_Library, name);
		try
		{
			return dlsym2(_Library, name);
		}
		catch (DllNotFoundException)
		{
			return dlsymC(_Library, name);
		}
		catch (EntryPointNotFoundException)
		{
			return dlsymC(_Library, name);
		}
	}

	/// <summary>
	/// The file names tried, in order: the CPPENGINE_LIBCLANG variable, the unversioned names,
	/// then the versioned ones from the newest version down.
	/// </summary>
	static IEnumerable<string> CandidateLibraries()
	{
		// A path set in this variable is tried before any built-in name.
		string configured = Environment.GetEnvironmentVariable("CPPENGINE_LIBCLANG");
		if (!string.IsNullOrEmpty(configured))
			yield return configured;
		if (IsWindows)
		{
			// On Windows, the folder of this assembly is tried first, then the system search path;
			// no Unix names follow.
			yield return Path.Combine(Path.GetDirectoryName(typeof(LibClang).Assembly.Location), "libclang.dll");
			yield return "libclang.dll";
			yield break;
		}
		if (Environment.OSVersion.Platform == PlatformID.MacOSX)
			yield return "libclang.dylib";
		yield return "libclang.so";
		yield return "libclang.so.1";
		// For each version from 30 down to 6 four names are tried; for 14 they are
		// "libclang-14.so.1", "libclang-14.so", then the .so.1 and .so under /usr/lib/llvm-14/lib.
		for (int version = 30; version >= 6; version--)
		{
			yield return "libclang-" + version + ".so.1";
			yield return "libclang-" + version + ".so";
			yield return "/usr/lib/llvm-" + version + "/lib/libclang.so.1";
			yield return "/usr/lib/llvm-" + version + "/lib/libclang.so";
		}
		// libclang.dylib comes once more at the very end, so systems not reported as macOS reach
		// it after every .so name.
		yield return "libclang.dylib";
	}

	/// <summary>
	/// Loads libclang once; throws, with the names tried, when no library can be had.
	/// </summary>
	public static void EnsureLoaded()
	{
		lock (_LoadLock)
		{
			// Already loaded: later calls return at once without opening the library again.
			if (_Library != IntPtr.Zero)
				return;
			// A failed load is not retried; a new exception with the cached message and inner
			// error is thrown instead.
			if (_LoadError != null)
				throw new DllNotFoundException(_LoadError.Message, _LoadError);

			var tried = new List<string>();
			foreach (var candidate in CandidateLibraries())
			{
				// Every name is recorded before it is tried, so the error message lists them all.
				tried.Add(candidate);
				IntPtr handle;
				try
				{
					handle = OpenLibrary(candidate);
				}
				catch (Exception)
				{
					// An exception from the native loader counts as a failed open, and the next
					// candidate is tried.
					handle = IntPtr.Zero;
				}
				if (handle != IntPtr.Zero)
				{
					_Library = handle;
					_LibraryPath = candidate;
					break;
				}
			}
			if (_Library == IntPtr.Zero)
			{
				_LoadError = new DllNotFoundException("libclang could not be loaded (tried " + string.Join(", ", tried) + "). Install it (e.g. apt-get install libclang1-14) or set CPPENGINE_LIBCLANG to its path.");
				throw _LoadError;
			}
			try
			{
				// Binding runs only after a handle is stored, because FindSymbol reads _Library.
				BindFunctions();
			}
			catch (Exception ex)
			{
				// The handle is dropped and the error cached, so every later call fails with this
				// message.
				_Library = IntPtr.Zero;
				_LoadError = new DllNotFoundException(_LibraryPath + " lacks a function the engine needs: " + ex.Message, ex);
				throw _LoadError;
			}
		}
	}

	static T Bind<T>(string name) where T : class
	{
		// A zero address means the library does not export the name.
		IntPtr address = FindSymbol(name);
		if (address == IntPtr.Zero)
			throw new EntryPointNotFoundException(name);
		// The cast goes through object because T is only constrained to be a class, not to be a
		// Delegate.
		return (T)(object)Marshal.GetDelegateForFunctionPointer(address, typeof(T));
	}

	static void BindFunctions()
	{
		// All functions are bound here at once, so a library that lacks any one of them is
		// rejected as a whole, even when a caller would never use that function.
		_CreateIndex = Bind<CreateIndexFn>("clang_createIndex");
		_DisposeIndex = Bind<DisposeFn>("clang_disposeIndex");
		_DisposeTranslationUnit = Bind<DisposeFn>("clang_disposeTranslationUnit");
		_DisposeCodeCompleteResults = Bind<DisposeFn>("clang_disposeCodeCompleteResults");
		_ParseTranslationUnit2 = Bind<ParseTranslationUnit2Fn>("clang_parseTranslationUnit2");
		_GetTranslationUnitCursor = Bind<TranslationUnitCursorFn>("clang_getTranslationUnitCursor");
		_VisitChildren = Bind<VisitChildrenFn>("clang_visitChildren");
		_GetCursorSpelling = Bind<CursorStringFn>("clang_getCursorSpelling");
		_GetCursorUSR = Bind<CursorStringFn>("clang_getCursorUSR");
		_GetCursorDisplayName = Bind<CursorStringFn>("clang_getCursorDisplayName");
		_GetCursorReferenced = Bind<CursorCursorFn>("clang_getCursorReferenced");
		_GetCursorDefinition = Bind<CursorCursorFn>("clang_getCursorDefinition");
		_GetCursorSemanticParent = Bind<CursorCursorFn>("clang_getCursorSemanticParent");
		_IsCursorDefinition = Bind<CursorUIntFn>("clang_isCursorDefinition");
		_CXXMethodIsVirtual = Bind<CursorUIntFn>("clang_CXXMethod_isVirtual");
		_CXXMethodIsStatic = Bind<CursorUIntFn>("clang_CXXMethod_isStatic");
		_CursorIsNull = Bind<CursorIntFn>("clang_Cursor_isNull");
		_IsDeclaration = Bind<KindUIntFn>("clang_isDeclaration");
		_GetCursorLocation = Bind<CursorLocationFn>("clang_getCursorLocation");
		_GetCursorExtent = Bind<CursorExtentFn>("clang_getCursorExtent");
		_GetRangeStart = Bind<RangeEndFn>("clang_getRangeStart");
		_GetRangeEnd = Bind<RangeEndFn>("clang_getRangeEnd");
		_GetSpellingLocation = Bind<LocationFn>("clang_getSpellingLocation");
		_GetFileName = Bind<FileNameFn>("clang_getFileName");
		_GetCString = Bind<GetCStringFn>("clang_getCString");
		_DisposeString = Bind<DisposeStringFn>("clang_disposeString");
		_GetFile = Bind<GetFileFn>("clang_getFile");
		_GetLocationForOffset = Bind<LocationForOffsetFn>("clang_getLocationForOffset");
		_GetCursor = Bind<GetCursorFn>("clang_getCursor");
		_CodeCompleteAt = Bind<CodeCompleteAtFn>("clang_codeCompleteAt");
		_GetNumCompletionChunks = Bind<NumChunksFn>("clang_getNumCompletionChunks");
		_GetCompletionChunkKind = Bind<ChunkKindFn>("clang_getCompletionChunkKind");
		_GetCompletionChunkText = Bind<ChunkTextFn>("clang_getCompletionChunkText");
		_GetCompletionPriority = Bind<CompletionPriorityFn>("clang_getCompletionPriority");
		_GetCompletionBriefComment = Bind<CompletionBriefCommentFn>("clang_getCompletionBriefComment");
		_GetInclusions = Bind<GetInclusionsFn>("clang_getInclusions");
		_GetClangVersion = Bind<GetVersionFn>("clang_getClangVersion");
	}

	/// <summary>The file libclang was loaded from (null before it is).</summary>
	public static string LibraryPath => _LibraryPath;
	#endregion

	#region Strings
	/// <summary>A zero-terminated UTF-8 copy of the text; free it with Marshal.FreeHGlobal.</summary>
	public static IntPtr ToUtf8(string text, out int byteCount)
	{
		// Null is encoded as the empty string, which gives a one-byte buffer holding just the
		// terminator.
		byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
		byteCount = bytes.Length;
		// One extra byte holds the terminating zero: "abc" gives byteCount 3 in a 4-byte buffer.
		IntPtr buffer = Marshal.AllocHGlobal(bytes.Length + 1);
		Marshal.Copy(bytes, 0, buffer, bytes.Length);
		Marshal.WriteByte(buffer, bytes.Length, 0);
		return buffer;
	}

	public static IntPtr ToUtf8(string text)
	{
		return ToUtf8(text, out _);
	}

	static string FromUtf8(IntPtr text)
	{
		// A null pointer reads as null, not as an empty string.
		if (text == IntPtr.Zero)
			return null;
		int length = 0;
		// Counts bytes up to the terminating zero so the whole string can be decoded at once as
		// UTF-8.
		while (Marshal.ReadByte(text, length) != 0)
			length++;
		byte[] bytes = new byte[length];
		Marshal.Copy(text, bytes, 0, length);
		return Encoding.UTF8.GetString(bytes);
	}

	/// <summary>Reads a CXString and disposes it.</summary>
	static string Take(CXString text)
	{
		// The CXString is disposed in finally, so it is freed even when reading it throws.
		try
		{
			return FromUtf8(_GetCString(text));
		}
		finally
		{
			_DisposeString(text);
		}
	}
	#endregion

	#region Wrappers
	/// <summary>
	/// Reads clang's version text through Take, so the CXString is freed; it needs EnsureLoaded
	/// like every wrapper.
	/// </summary>
	public static string Version => Take(_GetClangVersion());

	/// <summary>
	/// Both flags are passed as 0.
	/// </summary>
	public static IntPtr CreateIndex() => _CreateIndex(0, 0);
	public static void DisposeIndex(IntPtr index) => _DisposeIndex(index);
	public static void DisposeTranslationUnit(IntPtr unit) => _DisposeTranslationUnit(unit);

	/// <summary>
	/// Parses one file with the given compiler arguments; unsaved maps file paths to the text to
	/// parse instead of the file's contents. Returns the unit, or throws with clang's error code.
	/// </summary>
	public static IntPtr Parse(IntPtr index, string sourceFile, string[] args, IDictionary<string, string> unsaved, uint options)
	{
		// Every buffer made for the call goes into this list, so the finally block below frees it
		// whether parsing succeeds or throws.
		var allocated = new List<IntPtr>();
		try
		{
			IntPtr fileName = ToUtf8(sourceFile);
			allocated.Add(fileName);
			var argv = new IntPtr[args.Length];
			for (int i = 0; i < args.Length; i++)
				allocated.Add(argv[i] = ToUtf8(args[i]));
			// The buffers for unsaved files go into the same list, so one loop frees them too.
			var files = MakeUnsavedFiles(unsaved, allocated);
			// The argument count comes from argv, which holds one UTF-8 buffer for each element of
			// args.
			int error = _ParseTranslationUnit2(index, fileName, argv, argv.Length, files, (uint)files.Length, options, out IntPtr unit);
			// Either a nonzero error code or a null unit counts as failure, and the code is put in
			// the message.
			if (error != 0 || unit == IntPtr.Zero)
				throw new Exception("libclang failed to parse " + sourceFile + " (error " + error + ")");
			return unit;
		}
		finally
		{
			// The buffers are only needed during the call; they are freed once it returns or
			// throws.
			foreach (var pointer in allocated)
				Marshal.FreeHGlobal(pointer);
		}
	}

	static CXUnsavedFile[] MakeUnsavedFiles(IDictionary<string, string> unsaved, List<IntPtr> allocated)
	{
		var files = new List<CXUnsavedFile>();
		if (unsaved != null)
		{
			foreach (var entry in unsaved)
			{
				IntPtr name = ToUtf8(entry.Key);
				allocated.Add(name);
				IntPtr contents = ToUtf8(entry.Value, out int length);
				allocated.Add(contents);
				// Length is the byte count from ToUtf8, so multibyte characters are counted
				// correctly and the terminator is left out.
				files.Add(new CXUnsavedFile { Filename = name, Contents = contents, Length = (UIntPtr)(uint)length });
			}
		}
		return files.ToArray();
	}

	/// <summary>
	/// The translation-unit cursor is the root whose children VisitChildren walks.
	/// </summary>
	public static CXCursor GetTranslationUnitCursor(IntPtr unit) => _GetTranslationUnitCursor(unit);

	/// <summary>Visits the children of a cursor; the visitor is kept alive for the call.</summary>
	public static void VisitChildren(CXCursor parent, CursorVisitor visitor)
	{
		// clientData is always zero; a visitor carries its own state through the closure instead.
		_VisitChildren(parent, visitor, IntPtr.Zero);
		// Keeps the delegate from being collected while clang can still call it through its
		// function pointer.
		GC.KeepAlive(visitor);
	}

	/// <summary>
	/// Each string getter reads its CXString through Take so it is freed here, and each bool
	/// wrapper treats any nonzero return as true.
	/// </summary>
	public static string GetSpelling(CXCursor cursor) => Take(_GetCursorSpelling(cursor));
	public static string GetDisplayName(CXCursor cursor) => Take(_GetCursorDisplayName(cursor));
	public static string GetUSR(CXCursor cursor) => Take(_GetCursorUSR(cursor));
	public static CXCursor GetReferenced(CXCursor cursor) => _GetCursorReferenced(cursor);
	public static CXCursor GetDefinition(CXCursor cursor) => _GetCursorDefinition(cursor);
	public static CXCursor GetSemanticParent(CXCursor cursor) => _GetCursorSemanticParent(cursor);
	public static bool IsDefinition(CXCursor cursor) => _IsCursorDefinition(cursor) != 0;
	public static bool IsVirtualMethod(CXCursor cursor) => _CXXMethodIsVirtual(cursor) != 0;
	public static bool IsStaticMethod(CXCursor cursor) => _CXXMethodIsStatic(cursor) != 0;
	public static bool IsNull(CXCursor cursor) => _CursorIsNull(cursor) != 0;
	public static bool IsDeclaration(int kind) => _IsDeclaration(kind) != 0;

	/// <summary>The file (full path as clang names it) and byte offset a location spells at.</summary>
	public static string GetLocation(CXSourceLocation location, out int offset, out int line, out int column)
	{
		// The spelling location is where the text is written; clang returns unsigned values, which
		// are cast to int here.
		_GetSpellingLocation(location, out IntPtr file, out uint l, out uint c, out uint o);
		offset = (int)o;
		line = (int)l;
		column = (int)c;
		// A location with no file gives null instead of a name.
		return file == IntPtr.Zero ? null : Take(_GetFileName(file));
	}

	public static string GetCursorLocation(CXCursor cursor, out int offset, out int line, out int column)
	{
		return GetLocation(_GetCursorLocation(cursor), out offset, out line, out column);
	}

	/// <summary>The byte offsets the cursor's text starts and ends at.</summary>
	public static string GetCursorExtent(CXCursor cursor, out int start, out int end)
	{
		var range = _GetCursorExtent(cursor);
		// Both ends are read as byte offsets; the file name returned is the one the start lies in.
		string file = GetLocation(_GetRangeStart(range), out start, out _, out _);
		GetLocation(_GetRangeEnd(range), out end, out _, out _);
		return file;
	}

	/// <summary>The cursor at a byte offset of a file of the unit (a null cursor when the file is not in it).</summary>
	public static CXCursor GetCursorAt(IntPtr unit, string filePath, int offset)
	{
		IntPtr name = ToUtf8(filePath);
		try
		{
			// clang_getFile returns null for a file that is not part of the unit.
			IntPtr file = _GetFile(unit, name);
			if (file == IntPtr.Zero)
				return default(CXCursor);
			// The byte offset is turned into a location of that file, then into the cursor found
			// there.
			return _GetCursor(unit, _GetLocationForOffset(unit, file, (uint)offset));
		}
		finally
		{
			// The name buffer is freed in both paths, including the early return.
			Marshal.FreeHGlobal(name);
		}
	}

	/// <summary>The files the unit includes (the main file among them).</summary>
	public static List<string> GetIncludedFiles(IntPtr unit)
	{
		var result = new List<string>();
		// The visitor only records the name of each included file; the inclusion stack is not
		// read.
		InclusionVisitor visitor = (file, stack, length, data) => result.Add(Take(_GetFileName(file)));
		_GetInclusions(unit, visitor, IntPtr.Zero);
		// Keeps the visitor alive while clang calls it back.
		GC.KeepAlive(visitor);
		return result;
	}

	/// <summary>One suggestion of code completion, read out of clang's completion string.</summary>
	public struct Completion
	{
		public int CursorKind;
		public string TypedText;
		/// <summary>The whole suggestion as it reads (e.g. "int Add(int a, int b)").</summary>
		public string Text;
		public string ResultType;
		public string BriefComment;
		public int Priority;
	}

	/// <summary>
	/// Completes at a 1-based line and column of a file of the unit, with the text of unsaved
	/// files given. Returns the suggestions as clang orders them.
	/// </summary>
	public static List<Completion> CodeComplete(IntPtr unit, string filePath, int line, int column, IDictionary<string, string> unsaved, uint options)
	{
		var allocated = new List<IntPtr>();
		var list = new List<Completion>();
		IntPtr results = IntPtr.Zero;
		try
		{
			IntPtr name = ToUtf8(filePath);
			allocated.Add(name);
			var files = MakeUnsavedFiles(unsaved, allocated);
			// Line and column are 1-based, as clang_codeCompleteAt expects.
			results = _CodeCompleteAt(unit, name, (uint)line, (uint)column, files, (uint)files.Length, options);
			// A null result gives an empty list; the finally block still frees the buffers.
			if (results == IntPtr.Zero)
				return list;
			// The header is copied out to learn the array pointer and the number of results.
			var header = (CXCodeCompleteResults)Marshal.PtrToStructure(results, typeof(CXCodeCompleteResults));
			int size = Marshal.SizeOf(typeof(CXCompletionResult));
			for (int i = 0; i < header.NumResults; i++)
			{
				// Result i lies i record sizes past the array start: with 16-byte records, result
				// 2 is 32 bytes in.
				var result = (CXCompletionResult)Marshal.PtrToStructure(new IntPtr(header.Results.ToInt64() + (long)i * size), typeof(CXCompletionResult));
				list.Add(ReadCompletion(result));
			}
			return list;
		}
		finally
		{
			// The results are disposed only after every completion has been copied into managed
			// strings.
			if (results != IntPtr.Zero)
				_DisposeCodeCompleteResults(results);
			foreach (var pointer in allocated)
				Marshal.FreeHGlobal(pointer);
		}
	}

	static Completion ReadCompletion(CXCompletionResult result)
	{
		var completion = new Completion { CursorKind = result.CursorKind };
		var text = new StringBuilder();
		// Chunks are read in order; their texts in sequence make up the suggestion as written.
		uint count = _GetNumCompletionChunks(result.CompletionString);
		for (uint i = 0; i < count; i++)
		{
			int kind = _GetCompletionChunkKind(result.CompletionString, i);
			// Optional chunks (default arguments) are completion strings of their own.
			if (kind == ChunkOptional)
				continue;
			// Text is read only for chunks that are kept, and Take frees each chunk string.
			string chunk = Take(_GetCompletionChunkText(result.CompletionString, i));
			switch (kind)
			{
				case ChunkTypedText:
					// The typed text is both recorded on its own and included in the full text.
					completion.TypedText = chunk;
					text.Append(chunk);
					break;
				case ChunkResultType:
					// The result type is left out of the running text and put in front of it at
					// the end.
					completion.ResultType = chunk;
					break;
				case ChunkInformative:
					break;
				// Text, placeholder, current-parameter and punctuation chunks all go into the text
				// as they are.
				default:
					text.Append(chunk);
					// A placeholder is followed by ", " in its own chunk; nothing to add here.
					break;
			}
		}
		// With result type "int" and chunks "Add", "(", "int a", ", ", "int b", ")", the text
		// becomes "int Add(int a, int b)".
		completion.Text = completion.ResultType != null ? completion.ResultType + " " + text : text.ToString();
		completion.Priority = (int)_GetCompletionPriority(result.CompletionString);
		// Null when clang's string has no data pointer, since FromUtf8 returns null for that.
		completion.BriefComment = Take(_GetCompletionBriefComment(result.CompletionString));
		return completion;
	}
	#endregion
}
