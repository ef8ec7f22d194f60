using System;
using System.Runtime.InteropServices;

/// <summary>
/// The type queries of libclang (the type of a declaration and how it is spelled), bound when
/// first used.
/// </summary>
internal static partial class LibClang
{
	[StructLayout(LayoutKind.Sequential)]
	public struct CXType
	{
		public int Kind;
		public IntPtr Data0, Data1;
	}

	/// <summary>The cursor kind of an overload candidate in code completion results (CXCursor_OverloadCandidate).</summary>
	public const int CursorOverloadCandidate = 700;

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate CXType CursorTypeFn(CXCursor cursor);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate CXString TypeSpellingFn(CXType type);

	static CursorTypeFn _GetCursorType;
	static TypeSpellingFn _GetTypeSpelling;

	/// <summary>How the type of a declaration is spelled (for an 'auto' variable, the type it was deduced to).</summary>
	public static string GetCursorTypeSpelling(CXCursor cursor)
	{
		EnsureLoaded();
		if (_GetCursorType == null)
			_GetCursorType = Bind<CursorTypeFn>("clang_getCursorType");
		if (_GetTypeSpelling == null)
			_GetTypeSpelling = Bind<TypeSpellingFn>("clang_getTypeSpelling");
		return Take(_GetTypeSpelling(_GetCursorType(cursor)));
	}
}
