/*
 * Works out where a variable lives at a given code address from DWARF debug data. The constructor
 * loads the enclosing function's entry and decides how frame-base-relative locations will be
 * resolved: a frame base of just DW_OP_call_frame_cfa marks the locator as global, and any other
 * frame base program is kept. ResolveLocation picks a location program from a location list or a
 * single expression and evaluates it into a LocationBuilder. ConstructFinalLocation then replaces
 * a frame base with a register-relative base or the CFA, and for the CFA walks .debug_frame
 * through ProcessLocation to find the matching CFI row.
 */
using System;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.ELFParser.DwarfConstants;

public class VariableLocator
{
    /// <summary>
    /// When this single opcode is the whole frame base program, the frame base equals the call
    /// frame address.
    /// </summary>
    private const byte DW_OP_call_frame_cfa = 0x9C;

    private readonly DwarfReader _file;

    private readonly SymbolCache2 _pubInfo;
    private readonly DiagnosticSink _dwarfResolver;
    private readonly CompilationUnit _addrResolver;
    private readonly string _friendlyName;
    /// <summary>
    /// The constructor also forces this to true when the frame base is the CFA, which routes
    /// frame-base locations through the CFA path.
    /// </summary>
    private readonly bool _isGlobal;
    private readonly DebugEntry.DieTable _compileUnit;

    /// <summary>
    /// Holds the frame base program of a local function; it stays null for globals and CFA frame
    /// bases, and then a frame-base location resolves only if _isGlobal is set.
    /// </summary>
    private byte[] _frameBaseExpression;

    /// <summary>
    /// Created on the first location list and reused for later lookups through this locator.
    /// </summary>
    private ISampleReader _dataBlockProvider;

    public VariableLocator(DwarfReader file, SymbolCache2 pubInfo, DiagnosticSink dwarfResolver, CompilationUnit addrResolver, int compileUnitID, string friendlyName, bool isGlobal)
    {
        _file = file;
        _pubInfo = pubInfo;
        _dwarfResolver = dwarfResolver;
        _addrResolver = addrResolver;
        _friendlyName = friendlyName;
        _isGlobal = isGlobal;
        _compileUnit = addrResolver.FetchDebugInfo(file);
        // An ID with no entry fails construction with an exception instead of leaving a half-built
        // locator.
        var die = _compileUnit.FetchDIE(compileUnitID, true) ?? throw new Exception("Failed to load function record");

        if (!isGlobal)
        {
            if (!CompilationUnit.IsFunction(die.Tag))
                throw new Exception(friendlyName + " is not a function");
            var frameBaseExpr = die.GetAttributeData(dwarf_attribute.DW_AT_frame_base);
            // Only a one-byte program holding exactly that opcode qualifies; any other frame base
            // is evaluated later as a register-relative program.
            if (frameBaseExpr != null && frameBaseExpr.Length == 1 && frameBaseExpr[0] == DW_OP_call_frame_cfa)
            {
                _isGlobal = true;
            }
            else
            {                       //Local variables within a function need a valid base pointer
                _frameBaseExpression = frameBaseExpr;
            }

        }
    }

    /// <summary>
    /// Flags, so options can be combined with a bitwise or and tested with a mask in
    /// ResolveLocation.
    /// </summary>
    [Flags]
    public enum LocationOptions
    {
        None = 0,
        //When specified and there's no location match, returns the location of the first variable entry
        UseFirstEntry = 1,
    }

    /// <summary>
    /// Rejects function entries, then resolves by the entry's DIE ID; codeOffset selects the list
    /// entry and the CFI row.
    /// </summary>
    public LocationDescription GetVariableLocation(CompilationUnit.DebugEntry varInfo, ulong codeOffset = 0, LocationOptions resolvingOptions = LocationOptions.None, StreamWriter debug = null, string logPadding = "")
    {
        if (varInfo.IsFunction)
            throw new Exception(varInfo.Name + " is not a variable");
        return ResolveLocation(varInfo.DieId, varInfo.Name, codeOffset, resolvingOptions, debug, logPadding);
    }


    /// <summary>
    /// Returns null when the entry has no location attribute, when no sample reader can be created,
    /// when the evaluated location is not translatable, or when no list entry applies and neither
    /// fallback is available.
    /// </summary>
    public LocationDescription ResolveLocation(int dieID, string name, ulong codeOffset = 0, LocationOptions resolvingOptions = LocationOptions.None, StreamWriter debug = null, string logPadding = "")
    {
        var die = _compileUnit.FetchDIE(dieID, true);
        LocationExpression r = null;

        DebugEntry.AttributeList.AttributeValues locationSpec = die.Attributes.GetOrDefault(dwarf_attribute.DW_AT_location);

        // A plain attribute value is taken as an offset into the location list data rather than as
        // a program.
        if (locationSpec is DebugEntry.AttributeList.AttributeValues.AttributeValue)
        {
            var locListOffset = (long)((DebugEntry.AttributeList.AttributeValues.AttributeValue)locationSpec).GetValue();

            if (debug != null)
                debug.WriteLine(string.Format("{0}{1}::{2} has a location list at 0x{3:x}", logPadding, _friendlyName, name, locListOffset));

            // The reader is built lazily with the unit's address size and a flag for DWARF 5,
            // whose location list format differs from earlier versions.
            if (_dataBlockProvider == null)
                _dataBlockProvider = _dwarfResolver.GetDataBlockSelector(_file, _addrResolver.CurrentCompileUnit.AddressSize, _compileUnit.Header.DwarfVersion >= 5);

            if (_dataBlockProvider == null)
                return null;

            // The unit's TargetAddress is passed as startPC, which LocationListReader adds to each
            // entry's bounds.
            var locationList = _dataBlockProvider.ReadSamples(locListOffset, _addrResolver.CurrentCompileUnit.TargetAddress, true);

            LocationListEntry defaultItem = new LocationListEntry();
            LocationListEntry firstItem = new LocationListEntry();
            bool found = false;
            foreach (var item in locationList.EnsureNotNull())
            {
                if (debug != null)
                {
                    debug.WriteLine(string.Format("{0}\t[location list entry for 0x{1:x8}-0x{2:x8} <{3}-byte program>]", logPadding, item.StartOffset, item.EndOffset, item.Length));
                    _dwarfResolver.FetchProgram(item.WhereFound, _addrResolver.CurrentCompileUnit, _file.Is64BitPointer).DumpTo(debug, logPadding + "\t\t");
                }

                // Only the first entry covering codeOffset is evaluated; without a debug writer
                // the loop stops there, while with one it keeps going to dump the remaining
                // entries.
                if (item.Includes(codeOffset))
                    if (!found)
                    {
                        r = _dwarfResolver.FetchProgram(item.WhereFound, _addrResolver.CurrentCompileUnit, _file.Is64BitPointer).EvaluateFirstTypedRef();
                        found = true;
                        if (debug == null)
                            break;
                        debug.WriteLine(string.Format("{0}\t=== result@0x{1:x8}: {2} ===", logPadding, codeOffset, r));
                        debug.WriteLine(logPadding + "Showing the remaining entries for debuging purposes");
                    }

                // Tracks the default entry and the lowest-starting entry, with ties going to the
                // longer one: of 0x100-0x120 and 0x100-0x140, the second is kept.
                if (item.IsDefault)
                    defaultItem = item;
                else if (firstItem.WhereFound == null || item.StartOffset < firstItem.StartOffset || (item.StartOffset == firstItem.StartOffset && item.EndOffset > firstItem.EndOffset))
                    firstItem = item;
            }
            // The fallback order is the covering entry, then the default entry, then the first
            // entry, which is used only when UseFirstEntry is set.
            if (!found && defaultItem.WhereFound != null)
            {
                if (debug != null)
                    debug.WriteLine(logPadding + "Running program from default entry...");
                r = _dwarfResolver.FetchProgram(defaultItem.WhereFound, _addrResolver.CurrentCompileUnit, _file.Is64BitPointer).EvaluateFirstTypedRef();
                found = true;
            }
            if (!found && ((resolvingOptions & LocationOptions.UseFirstEntry) != 0) && firstItem.WhereFound != null)
            {
                if (debug != null)
                    debug.WriteLine(string.Format("{0}Defaulting to the program from the first entry (0x{1:x8}-0x{2:x8})...", logPadding, firstItem.StartOffset, firstItem.EndOffset));
                r = _dwarfResolver.FetchProgram(firstItem.WhereFound, _addrResolver.CurrentCompileUnit, _file.Is64BitPointer).EvaluateFirstTypedRef();
                found = true;
            }
        }
        else if (locationSpec is DebugEntry.AttributeList.AttributeValues.LocationExpressionAttribute)
        {
            if (debug != null)
            {
                debug.WriteLine(logPadding + _friendlyName + "::" + name + " has a single location program:");
                _dwarfResolver.FetchProgram(((DebugEntry.AttributeList.AttributeValues.LocationExpressionAttribute)locationSpec).Value, _addrResolver.CurrentCompileUnit, _file.Is64BitPointer).DumpTo(debug, logPadding + "\t");
            }
            // A single location program applies at every code address, so codeOffset plays no part
            // in choosing it.
            r = _dwarfResolver.FetchProgram(((DebugEntry.AttributeList.AttributeValues.LocationExpressionAttribute)locationSpec).Value, _addrResolver.CurrentCompileUnit, _file.Is64BitPointer).EvaluateFirstTypedRef();
        }

        LocationDescription.LocationBuilder result = new LocationDescription.LocationBuilder();

        // A null result, a non-translatable one or a failed conversion all end with null, and so
        // does a missing location attribute, which leaves r unset.
        if ((r as LocationExpression.TranslatableLocation)?.TryConvertTo(result) != true)
            return null;
        return ConstructFinalLocation(debug, logPadding, codeOffset, name, result);
    }

    /// <summary>
    /// Replaces a frame-base reference with either the CFA or the register-relative frame base
    /// program, then resolves a CFA through the unwind tables before building the final
    /// description.
    /// </summary>
    private LocationDescription ConstructFinalLocation(StreamWriter debug, string logPadding, ulong codeOffset, string name, LocationDescription.LocationBuilder location)
    {
        if (debug != null)
            debug.WriteLine($"{logPadding}DWARF location expression translated to {location}");

        bool isLocal = false;

        // Frame-base locations are marked local; when the locator is not global and has no frame
        // base program, there is no base to resolve against, so null is returned.
        if (location.Type == LocationDescription.LocationBuilder.FrameBaseKind.FrameBase)
        {
            isLocal = true;
            if (_isGlobal)
                location.Set(LocationDescription.LocationBuilder.FrameBaseKind.CallFrameAddress);
            else if (_frameBaseExpression != null)
            {
                location.Set(LocationDescription.LocationBuilder.FrameBaseKind.RegisterRelative);
                // The frame base program is converted into the same builder that already holds the
                // variable's location.
                if ((_dwarfResolver.FetchProgram(_frameBaseExpression, _addrResolver.CurrentCompileUnit, _file.Is64BitPointer).EvaluateFirstTypedRef() as LocationExpression.TranslatableLocation)?.TryConvertTo(location) != true)
                    return null;
            }
            else
            {
                return null;
            }

            if (debug != null)
                debug.WriteLine($"{logPadding}Resolved frame base. New location: {location}");

        }
        // Reached both by a location that is CFA-based to begin with and by a frame base that was
        // just switched to the CFA above.
        if (location.Type == LocationDescription.LocationBuilder.FrameBaseKind.CallFrameAddress)
        {
            if (debug != null)
                debug.WriteLine(string.Format("{0}Resolving CFA @0x{1:x8}...", logPadding, codeOffset));
            var sec = _file.GetSection(".debug_frame", false);
            if (sec == null)
                return null;
            var unwinder = new CallFrameReader(_dwarfResolver, sec, _addrResolver.CurrentCompileUnit.AddressSize, _file.Is64BitPointer);

            // With no extra ranges the index stays -1, the loop is skipped and the location is
            // built while still CFA-based.
            var allSequences = _pubInfo?.ExtraRanges;

            //Binary search finds the highest matching entry
            int index = allSequences == null ? -1 : allSequences.BinarySearchForLowerBound(codeOffset, (s, o) => s.TargetAddress.CompareTo(o));

            //When there's a warm and cold part, the hot part tends to be first. We need the one after the hot part, which includes the input address.
            while (index >= 0 && index < allSequences.Length - 1 && allSequences[index + 1].TargetAddress <= codeOffset)
                index++;

            // Walks backwards: true stops with the CFA rule applied, false moves to the previous
            // range, and null aborts the whole lookup.
            for (; index >= 0 && index < allSequences.Length; index--)
            {
                var status = ProcessLocation(debug, logPadding, codeOffset, unwinder, index, allSequences, location);
                if (status == null)
                    return null;
                if (status == true)
                    break;
            }

        }

        var result = location.Build();

        if (debug != null)
            debug.WriteLine($"{logPadding}Final location for {name} @0x{codeOffset:x8}: {result}");

        // IsLocal is stamped only on a built result whose location came from a frame base.
        if (result != null && isLocal)
            result.IsLocal = true;

        return result;
    }

    //Returns true when the frame base was resolved, false to try the previous entry and null when no location can be computed
    private bool? ProcessLocation(StreamWriter debug, string logPadding, ulong codeOffset, CallFrameReader unwinder, int index, AddressRange[] allSequences, LocationDescription.LocationBuilder result)
    {
        // A range that starts above codeOffset means the search began past the address, so the
        // lookup is abandoned with null.
        var location = allSequences[index];
        if (location.TargetAddress > codeOffset)
        {
            if (debug != null)
                debug.WriteLine($"{logPadding}FDE for 0x{location.TargetAddress:x8} exceeds PC. Stopping.");
            return null;
        }

        // The range's unwind data offset must point at an FDE; a CIE or nothing at that offset
        // yields null below.
        CallFrameReader.FrameDescriptionEntry fde = unwinder.FetchItem(location.UnwindDataOffset) as CallFrameReader.FrameDescriptionEntry;

        if (fde?.Instructions == null)
        {
            if (debug != null)
                debug.WriteLine($"{logPadding}FDE for 0x{location.TargetAddress:x8} is empty");
            return null;
        }
        if (debug != null)
        {
            debug.WriteLine($"{logPadding}Loaded FDE for 0x{location.TargetAddress:x8} from offset {location.UnwindDataOffset}");
            fde.DumpTo(debug, logPadding + "\t");
        }
        // An FDE whose range ends at or below the code offset makes the caller try the previous
        // range, while one that covers it is searched for a CFI row.
        if (fde.TargetAddress + fde.RangeLength <= codeOffset)
        {
            // For example, an FDE at 0x2000 with length 0x40 covers addresses up to 0x203F, so a
            // codeOffset of 0x2040 lands here.
            if (debug != null)
                debug.WriteLine(logPadding + "FDE ends before PC. Continuing...");

        }
        else
        {

            // A missing CIE is not fatal: the method falls through to false, and the caller tries
            // the previous range.
            CallFrameReader.CommonInformationEntry cie = unwinder.FetchItem(fde.CIEOffset) as CallFrameReader.CommonInformationEntry;
            if (cie == null)
            {
                if (debug != null)
                    debug.WriteLine($"{logPadding}No CIE at offset {fde.CIEOffset}.");

            }
            else
            {
                if (debug != null)
                {
                    debug.WriteLine($"{logPadding}Got CIE at offset {fde.CIEOffset}.");
                    cie.DumpTo(debug, logPadding + "\t");
                }

                // FindRow picks the CFI row for codeOffset; a row without a CFA definition makes
                // the location unresolvable.
                var cfiRow = CallFrameReader.FindRow(_dwarfResolver, cie, fde, _file.Is64BitPointer, codeOffset);

                if (cfiRow.DefinedLine == null)
                    return null;

                if (debug != null)
                    debug.WriteLine($"{logPadding}CFI row for 0x{codeOffset:x8}: {cfiRow}");

                // A nonzero ValueExpression is handed to the builder as the frame base evaluator
                // before the CFA rule is added.
                if (cfiRow.DefinedLine.ValueExpression != 0)
                    result.SetFrameBaseEvaluator(cfiRow.DefinedLine.ValueExpression);
                result.AddOperation(new LocationDescription.LocationOperation.CfaRuleOperation(cfiRow.DefinedLine.Value));
                // The CFA rule operation is appended and the location switched to
                // register-relative, which ends the search in ConstructFinalLocation.
                result.Set(LocationDescription.LocationBuilder.FrameBaseKind.RegisterRelative);
                return true;
            }

        }
        // Reached when the FDE ends before codeOffset or its CIE is missing.
        return false;
    }
}
