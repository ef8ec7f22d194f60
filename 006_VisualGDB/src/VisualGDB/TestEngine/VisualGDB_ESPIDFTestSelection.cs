/*
 * Finds ESP-IDF unit tests in the application binary by scanning global symbols for test
 * descriptor structures. The discoverer's fields set which demangled names count as descriptors
 * and the byte offsets of the name pointer and function pointer inside a descriptor. Each
 * descriptor is resolved through the image map to a named function range, which gives the test
 * address and source location. A test may also get the name of the testable component whose test
 * folder holds its source file as a prefix. The other two classes only hold configuration for test
 * selection and result reporting.
 */
using System.Linq;
using System.Collections.Generic;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using Dravidor;
using MeldeTia.Tools;
using MeldeTia;
using VisualGDB;

using MeldeTia.MVVM;

namespace VisualGDB.TestEngine
{
    public class ESPIDFTestDiscoverer : TestDiscoverer
    {
        public SerializableRegex TestDescriptionSymbolRegex;
        public int NameOffset;
        public int FunctionPointerOffset;

        public override void DiscoverTests(DiscoveryContext ctx, string scopeName)
        {
            var demangler = NameDemangler.Create();
            // Null when CMake info is missing or its extension is not the ESP-IDF one; the
            // IsNullOrEmpty check further down covers that case.
            var testableComponents = ((ctx.Solution.CMakeInfo?.Extension as CMakeSpecificIDEInfo.ESPIDFExtension)?.TestableComponents);
            // Caches the component name per source file, including null for "no component", so
            // each file is matched only once.
            Dictionary<string,string> idfTestComponents = new Dictionary<string,string>();
            using (var reader = new DwarfReader(ctx.AppBinary, (ObjectFile.LoadOptions)null, (NamedAddress[])null))
            {
                var map = new ImageMap(reader, ReadOptions.Raw);
                foreach (var v in ctx.GlobalSymbols)
                {
                    // The raw symbol name is used when there is no demangler or demangling returns
                    // null.
                    var decl = demangler?.Demangle(v.Name) ?? v.Name;
                    if (!TestDescriptionSymbolRegex.IsMatch(decl))
                        continue;

                    var sd = map.ResolveEntry(v, 0, false);
                    // Both pointers are read as 32-bit values, and the symbol is skipped if either
                    // read fails.
                    if (!sd.TryReadUInt32At(NameOffset, out var namePtr) || !sd.TryReadUInt32At(FunctionPointerOffset, out var functionPointer))
                        continue;

                    // The first 32-bit word of the entry holding the function pointer is looked up
                    // as a code address in FunctionRanges; entries with no named range are
                    // dropped.
                    sd = map.FindContaining(functionPointer);
                    if (!sd.TryReadUInt32At(0, out var code) || !ctx.FunctionRanges.TryGetValue(code, out var rng) || rng.Name == null)
                        continue;

                    sd = map.FindContaining(namePtr);
                    var name = sd.ReadString(0, null);
                    if (name == null)
                        continue;

                	var symbol = new TestCaseInfo()
                	{
		                Address = rng.Address,
		                ReferenceAddress = v.Address,
		                UniqueName = name,
		                StructuredName = PathUtils.MakeStructuredName(name, PathUtils.NameKind.Plain),
					};

                    // The display name stays unprefixed even when a component prefix is added to
                    // the structured name below.
                    symbol.DisplayName = symbol.UniqueName;

                    if (ctx.TryGetFileAndLine(rng, out var fl))
                    {
                        symbol.SourceFile = PathUtils.NormalizePath(ctx.GetFullPath(fl.FilePath));
                        symbol.SourceLine = fl.Line;
                    }

                    if (symbol.SourceFile != null && !testableComponents.IsNullOrEmpty())
                    {
                        // The first component whose TestPath contains the file wins. For a file
                        // under that folder, a structured name N becomes componentName + "." + N.
                        string componentName = idfTestComponents.GetOrInsert(symbol.SourceFile, (f) => testableComponents.FirstOrDefault((c) => PathUtils.IsUnderSubfolder(f, c.TestPath))?.ComponentName);
                        if (componentName != null)
                            symbol.StructuredName = componentName + "." + symbol.StructuredName;
                    }

                    ctx.AddTest(symbol);
                }
            }
        }
    }


    public class ESPIDFTestSelection : TestSelectionModeBase
    {
        public string TestEntryPoint, TestExitPoint;
        public string[] ErrorFunctions;
        public SerializableRegex FrameWithCurrentCaseInfo;
        public string CurrentCaseExpression;
        public string FirstTestPointerAssignment;
        public string NextTestPointerAssignment;
        public string TestSessionVariableAssignment;
    }

    public class ESPIDFTestReportingChannel : TestReportChannelBase
    {
        public SerializableRegex RunningTestMessage;
        public SerializableRegex TestSucceededMessage;
        public SerializableRegex TestFailedMessage;
        public SerializableRegex TestFunctionRegex;
        public SerializableRegex SessionEndMessage;
    }
}
