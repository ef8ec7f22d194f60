/*
 * Represents one code location as a code, memory and document context at once. Everything it
 * reports comes from the wrapped IAbstractCodeLocation, and the DebugSession converts file paths
 * into client paths. GetDocumentContext returns the object itself, and EnumCodeContexts yields an
 * enumerator whose only item is this object. Positions are reported as a single line with column
 * 0. Address arithmetic, seeking and document comparison return E_NOTIMPL, and memory comparison
 * handles only CONTEXT_SAME_FUNCTION.
 */
using System;
using System.IO;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Shell;
using VisualGDBExtensibility;
using System.Diagnostics.CodeAnalysis;
using GalleRio;
using Microsoft.VisualStudio.VCProjectEngine;
using EnvDTE;
using System.Timers;

class CodeContext
	: VisualGDB.ComHelperBase
	, IDebugCodeContext2
	, IDebugMemoryContext2
	, IDebugDocumentContext2
{
	public readonly DebugSession resolver;
	public VisualGDBExtensibility.IAbstractCodeLocation location;

	public CodeContext(DebugSession p, VisualGDBExtensibility.IAbstractCodeLocation addr)
	{
		resolver = p;
		location = addr;
	}

	public int GetDocument(out IDebugDocument2 ppDocument)
	{
		ppDocument = null;
		return VSConstants.S_OK;
	}

	public int GetName(enum_GETNAME_TYPE gnType, out string pbstrFileName)
	{
		switch (gnType)
		{
			case enum_GETNAME_TYPE.GN_NAME:
			case enum_GETNAME_TYPE.GN_FILENAME:
				// Both name kinds give the location's file converted by the session's
				// GetClientPath. Any other kind sets the name to null and returns S_FALSE.
				pbstrFileName = resolver.GetClientPath(location.Location.File);
				return VSConstants.S_OK;
		}

		pbstrFileName = null;
		return VSConstants.S_FALSE;
	}

	public int EnumCodeContexts(out IEnumDebugCodeContexts2 ppEnumCodeCxts)
	{
		ppEnumCodeCxts = new DebugCodeContext.CodeContextEnumerator() { Item = this };
		return VSConstants.S_OK;
	}

    public int GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage)
    {
		DebugLanguageInfo dli = location.Language;
		pbstrLanguage = dli.Name;
		pguidLanguage = dli.GUID;
        return VSConstants.S_OK;
    }

    public int GetStatementRange(TEXT_POSITION[] pBegPosition, TEXT_POSITION[] pEndPosition)
    {
		RawSourceLocation loc = location.Location;
		// Begin and end receive the same position: the zero-based line with column 0, so the range
		// spans no columns. Each array must have at least one element.
		pBegPosition[0] = pEndPosition[0] = new TEXT_POSITION()
		{
			dwColumn = 0,
			dwLine = (uint)loc.ZeroBasedLine
		};

		return VSConstants.S_OK;
    }

    public int GetSourceRange(TEXT_POSITION[] pBegPosition, TEXT_POSITION[] pEndPosition)
    {
        return GetStatementRange(pBegPosition, pEndPosition);
    }

    public int Compare(enum_DOCCONTEXT_COMPARE Compare, IDebugDocumentContext2[] rgpDocContextSet, uint dwDocContextSetLen, out uint pdwDocContext)
    {
        pdwDocContext = 0;
        return VSConstants.E_NOTIMPL;
    }

    public int Seek(int nCount, out IDebugDocumentContext2 ppDocContext)
    {
        ppDocContext = null;
        return VSConstants.E_NOTIMPL;
    }

    public int GetName(out string pbstrName)
    {
		// Without an OptionalName, the name is the result of FileEditorResolver.GetFileName on the
		// path, then a colon, then the one-based line. For example, if that call returns main.c
		// and the line is 12, the name is "main.c:12".
		pbstrName = location.OptionalName == null ? (FileEditorResolver.GetFileName(location.Location.File.Path) + ":" + location.Location.OneBasedLine) : location.OptionalName;
        return VSConstants.S_OK;
	}

    public int GetInfo(enum_CONTEXT_INFO_FIELDS dwFields, CONTEXT_INFO[] pinfo)
    {
        return VSConstants.S_FALSE;
    }

    public int Add(ulong dwCount, out IDebugMemoryContext2 ppMemCxt)
    {
        ppMemCxt = null;
        return VSConstants.E_NOTIMPL;
    }

    public int Subtract(ulong dwCount, out IDebugMemoryContext2 ppMemCxt)
    {
        ppMemCxt = null;
        return VSConstants.E_NOTIMPL;
    }

    public int Compare(enum_CONTEXT_COMPARE compare, IDebugMemoryContext2[] rgpMemoryContextSet, uint dwMemoryContextSetLen, out uint pdwMemoryContext)
    {
		// Returns the index of the first entry that is a CodeContext in the same function, with
		// S_OK. Other comparison kinds, entries that are not CodeContext objects, and no match all
		// give index 0 and S_FALSE.
		if (compare == enum_CONTEXT_COMPARE.CONTEXT_SAME_FUNCTION)
			for (uint i = 0; i < dwMemoryContextSetLen; i++)
			{
				CodeContext dcc = rgpMemoryContextSet[i] as CodeContext;
				if (dcc != null && location.IsSameFunction(dcc.location))
				{
					pdwMemoryContext = i;
					return VSConstants.S_OK;
				}
			}

		pdwMemoryContext = 0;
        return VSConstants.S_FALSE;
    }

    public int GetDocumentContext(out IDebugDocumentContext2 ppCxt)
    {
        ppCxt = this;
        return VSConstants.S_OK;
    }
}
