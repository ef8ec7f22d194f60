/*
 * Exposes one debugger address as both a code context and a source-document context for the Visual
 * Studio debug engine interfaces. Source data is resolved lazily: ResolveLocation fills the cached
 * location once, taking it from the stack frame when the frame sits at the same address and
 * otherwise from the session's symbol lookup. Most query methods (GetName, GetStatementRange,
 * GetInfo, ResolveDocumentPosition) call it before reading the location. File names pass through
 * the session's mapping and then ResolveSourceFileName, which may ask the session to locate a
 * missing file. Address arithmetic and comparison come from the DebugMemoryContext base.
 */
using System;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;
using VisualGDB.VSPackage;
using VisualGDBExtensibility;

internal class DebugCodeContext : DebugMemoryContext, IDebugCodeContext2, IDebugMemoryContext2, IDebugDocumentContext2
{
    private IStackFrame frame;

    private BreakpointLocationInfo location;

    /// <summary>
    /// A default resolvedLocation has Address 0, so ResolveLocation fills it on first use. A
    /// caller-supplied location with a nonzero address is kept as given and never re-resolved.
    /// </summary>
    public DebugCodeContext(DebugSession session, ulong address, IStackFrame frame, DebugMemoryContext context = null, BreakpointLocationInfo resolvedLocation = default(BreakpointLocationInfo))
        : base(session, address, context)
    {
        this.frame = frame;
        location = resolvedLocation;
    }

    /// <summary>
    /// Document-context comparison is not supported: it returns a fixed failure HRESULT with the
    /// index set to 0.
    /// </summary>
    public int Compare(enum_DOCCONTEXT_COMPARE compare, IDebugDocumentContext2[] compareTo, uint compareToLen, out uint pdwIndex)
    {
        pdwIndex = 0u;
        return -2147467263;
    }

    public int EnumCodeContexts(out IEnumDebugCodeContexts2 ppEnumCodeCxts)
    {
        // The enumerator holds only this context as its single item.
        ppEnumCodeCxts = new CodeContextEnumerator
        {
            Item = this
        };
        return 0;
    }

    /// <summary>
    /// No document object is provided. The caller gets null and a failure HRESULT and has to work
    /// from GetName and GetStatementRange instead.
    /// </summary>
    public int GetDocument(out IDebugDocument2 ppDocument)
    {
        ppDocument = null;
        return -2147467263;
    }

    public void ResolveLocation()
    {
        // A nonzero Address marks the location as already resolved. A context at address 0 is
        // therefore resolved again on every call.
        if (location.Address != 0)
        {
            return;
        }
        location = new BreakpointLocationInfo
        {
            Address = currentAddress
        };
        // The frame is only used when its address equals this context's address. That is the only
        // path that fills Module, so symbol-resolved locations leave it null.
        if (frame != null && frame.Address == currentAddress)
        {
            location.Function = new SymbolInfo(frame.FunctionName, 0uL);
            location.SourceLocation = frame.FileAndLine;
            location.Module = frame.ModuleName;
            return;
        }
        // Without a symbol provider, both fields fall back to defaults, which later makes
        // SourceLocation.IsValid false.
        location.Function = session.GetSymbols()?.GetContainingFunctionAtAddress(currentAddress) ?? default(SymbolInfo);
        location.SourceLocation = session.GetSymbols()?.GetSourceLocationAtAddress(currentAddress) ?? default(RawSourceLocation);
    }

    /// <summary>
    /// Maps this address to a source line and then back to the breakpoint location the symbols
    /// report for that line. It returns a default CodeLocation when there is no valid source line
    /// or no symbol provider.
    /// </summary>
    public CodeLocation ResolveDocumentPosition()
    {
        ResolveLocation();
        if (!location.SourceLocation.IsValid)
        {
            return default(CodeLocation);
        }
        return session.GetSymbols()?.FindBreakpointLocationAtSourceLocation(location.SourceLocation) ?? default(CodeLocation);
    }

    public int GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage)
    {
        // The frame's own language takes priority and needs no location lookup.
        if (frame != null)
        {
            DebugLanguageInfo languageNameAndGUID = frame.GetLanguageNameAndGUID();
            pbstrLanguage = languageNameAndGUID.Name;
            pguidLanguage = languageNameAndGUID.GUID;
            return 0;
        }
        // Without a frame, the context reports a fixed C++ language only if a source line exists.
        // Otherwise it returns 1 (S_FALSE) with a null name and an empty GUID.
        ResolveLocation();
        if (!location.SourceLocation.IsValid)
        {
            pbstrLanguage = null;
            pguidLanguage = Guid.Empty;
            return 1;
        }
        pbstrLanguage = "C++";
        pguidLanguage = new Guid("3A12D0B7-C26C-11D0-B442-00A0244A1DD2");
        return 0;
    }

    public int GetName(enum_GETNAME_TYPE gnType, out string pbstrFileName)
    {
        ResolveLocation();
        // Only GN_NAME and GN_FILENAME are answered, and both give the same resolved file name.
        // Any other type returns 1 with null.
        switch (gnType)
        {
            case enum_GETNAME_TYPE.GN_NAME:
            case enum_GETNAME_TYPE.GN_FILENAME:
                {
                    pbstrFileName = session.GetFileNameForSourceFile(location.SourceLocation.File);
                    // This may replace the mapped name with a located path, or set it to null,
                    // which becomes the S_FALSE result below.
                    ResolveSourceFileName(ref pbstrFileName);
                    if (pbstrFileName == null)
                    {
                        return 1;
                    }
                    // URL-style names are passed to the active package instance, if one exists,
                    // before the name is returned.
                    if (IsUrl(pbstrFileName))
                    {
                        VisualGDBPackageCommon.ProvideActiveInstance(true)?.EnsureURLIsDebuggable(pbstrFileName);
                    }
                    return 0;
                }
        }
        pbstrFileName = null;
        return 1;
    }

    private static bool IsUrl(string s)
    {
        return s.IndexOf("://") != -1;
    }

    private void ResolveSourceFileName(ref string name)
    {
        try
        {
            // Empty names, rooted paths that exist, and URLs are returned unchanged.
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            if (System.IO.Path.IsPathRooted(name) && System.IO.File.Exists(name))
            {
                return;
            }
            if (IsUrl(name))
            {
                return;
            }
            // With locating disabled, the missing file is logged and the name is cleared, so
            // GetName reports no file.
            if (!ServiceLocator.Current.GetSettings().Common.Debug.LocateMissingSourceFiles)
            {
                Diagnostics2.Logger.LogWarning("Invalid or missing source file: " + name);
                name = null;
            }
            else
            {
                // The search restarts from the raw symbol path rather than the session-mapped
                // name, and the session may rewrite it in place.
                name = location.SourceLocation.File.Path;
                session?.TryLocateSourceFile(ref name);
            }
        }
        catch (Exception ex)
        {
            // After an exception, name keeps whatever value it had at that moment, and the caller
            // carries on with it.
            Diagnostics2.Logger.LogException(ex, "failed to resolve " + name);
        }
    }

    public int GetSourceRange(TEXT_POSITION[] pBegPosition, TEXT_POSITION[] pEndPosition)
    {
        // The source range is the same as the statement range.
        return GetStatementRange(pBegPosition, pEndPosition);
    }

    public int GetStatementRange(TEXT_POSITION[] pBegPosition, TEXT_POSITION[] pEndPosition)
    {
        ResolveLocation();
        if (!location.SourceLocation.IsValid)
        {
            return 1;
        }
        pBegPosition[0] = new TEXT_POSITION
        {
            dwColumn = 0u,
            dwLine = (uint)(location.SourceLocation.OneBasedLine - 1)
        };
        // When no EndLine is known, the range starts and ends on the same line.
        if (location.EndLine.HasValue)
        {
            pEndPosition[0] = new TEXT_POSITION
            {
                dwColumn = 0u,
                dwLine = (uint)(location.EndLine.Value - 1)
            };
        }
        else
        {
            pEndPosition[0] = new TEXT_POSITION
            {
                dwColumn = 0u,
                dwLine = (uint)(location.SourceLocation.OneBasedLine - 1)
            };
        }
        return 0;
    }

    public int Seek(int nCount, out IDebugDocumentContext2 ppDocumentContext)
    {
        ppDocumentContext = null;
        return -2147467263;
    }

    public override string ToString()
    {
        // Formats the address with at least eight hex digits: 0x401000 gives "0x00401000". Wider
        // addresses are not truncated.
        return string.Format("0x{0:x8}", currentAddress);
    }

    public int GetDocumentContext(out IDebugDocumentContext2 ppSrcCxt)
    {
        // The class implements IDebugDocumentContext2 itself, so it returns itself as its document
        // context.
        ppSrcCxt = this;
        return 0;
    }

    /// <summary>
    /// Overrides the base without calling it. dwFields is overwritten with exactly the fields set
    /// here, and the address strings use width 8 instead of the base's 0.
    /// </summary>
    public override int GetInfo(enum_CONTEXT_INFO_FIELDS dwFields, CONTEXT_INFO[] pInfo)
    {
        ResolveLocation();
        enum_CONTEXT_INFO_FIELDS requested = dwFields;
        enum_CONTEXT_INFO_FIELDS filled = 0;
        // The module URL is reported only when a matching frame supplied it in ResolveLocation.
        if ((requested & enum_CONTEXT_INFO_FIELDS.CIF_MODULEURL) != 0 && location.Module != null)
        {
            filled |= enum_CONTEXT_INFO_FIELDS.CIF_MODULEURL;
            pInfo[0].bstrModuleUrl = location.Module;
        }
        if ((requested & enum_CONTEXT_INFO_FIELDS.CIF_FUNCTION) != 0)
        {
            // CIF_FUNCTION is always reported when requested, even if the resolved function name
            // is empty.
            filled |= enum_CONTEXT_INFO_FIELDS.CIF_FUNCTION;
            pInfo[0].bstrFunction = location.Function.Name;
        }
        if ((requested & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSABSOLUTE) != 0)
        {
            filled |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSABSOLUTE;
            // "???" is used when the session has no symbol provider, and the same rule applies to
            // the other two address fields.
            pInfo[0].bstrAddressAbsolute = session.GetSymbols()?.GetAddressString(currentAddress, 8) ?? "???";
        }
        if ((requested & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSOFFSET) != 0)
        {
            filled |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSOFFSET;
            pInfo[0].bstrAddressOffset = session.GetSymbols()?.GetAddressString(currentAddress, 8) ?? "???";
        }
        if ((requested & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS) != 0)
        {
            filled |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS;
            pInfo[0].bstrAddress = session.GetSymbols()?.GetAddressString(currentAddress, 8) ?? "???";
        }
        pInfo[0].dwFields = filled;
        return 0;
    }

    /// <summary>
    /// Forwards each interface method explicitly to the generic single-item base enumerator, so the
    /// COM interface is satisfied without duplicating the enumeration logic.
    /// </summary>
    public class CodeContextEnumerator : ComHelperBase.SingleItemEnumerator<IDebugCodeContext2, IEnumDebugCodeContexts2>, IEnumDebugCodeContexts2
    {
        int IEnumDebugCodeContexts2.Next(uint celt, IDebugCodeContext2[] rgelt, ref uint pceltFetched)
        {
            return base.Next(celt, rgelt, ref pceltFetched);
        }

        int IEnumDebugCodeContexts2.Skip(uint celt)
        {
            return base.Skip(celt);
        }

        int IEnumDebugCodeContexts2.Reset()
        {
            return base.Reset();
        }

        int IEnumDebugCodeContexts2.Clone(out IEnumDebugCodeContexts2 ppEnum)
        {
            return base.Clone(out ppEnum);
        }

        int IEnumDebugCodeContexts2.GetCount(out uint pcelt)
        {
            return base.GetCount(out pcelt);
        }
    }
}
