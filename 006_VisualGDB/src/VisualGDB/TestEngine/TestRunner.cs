/*
 * Discovers unit tests in a built program, either from its symbol table or from the text output of
 * running it, and hands each one to the discovery context as a TestCaseInfo. The discoverers are
 * serializable and form a tree: a scope discoverer matches symbols to find scope names and passes
 * each name to its nested discoverers. Those build tests by formatting regex match groups into
 * names. Source file and line come from decoding the text stored at a symbol's address, and any
 * failure there only leaves the test without a location. A separate attribute discoverer then
 * fills in test attributes from symbols whose demangled names refer to a test.
 */
using MeldeTia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

/// <summary>
/// Because this is a struct, a copy read from a list must be stored back after it is changed.
/// </summary>
public struct TestCaseInfo
{
	public ulong Address;
	public ulong ReferenceAddress;
	public string DisplayName;
	public string UniqueName;
	public string StructuredName;
	public string SecondaryId;
	public string Category;
	public string LookupName => StructuredName ?? UniqueName;
	/// <summary>
	/// Attributes {"a","b"} give " [a, b]"; when there are no attributes the result is null, not an
	/// empty string.
	/// </summary>
	public string AttributesText => Attributes==null ? null : " [" + string.Join(", ", Attributes) + "]";
	public override string ToString() => DisplayName;
	public string[] Attributes;
	public string SourceFile;
	public int SourceLine;
	public VisualGDB.Backend.Embedded.IntegrationTests.VisualGDBTestSet.Test TestDefinition;
	/// <summary>
	/// A zero Address never matches. Otherwise a test matches its exact address or the same offset
	/// from a scope base. For example, Address 0x1100 with ReferenceAddress 0x1000 matches symbol
	/// 0x2100 in scope 0x2000, because both offsets are 0x100.
	/// </summary>
	public bool MatchesAddress(ulong symbolAddress, ulong? scopeAddress)
	{
		if (Address == 0)
			return false;
		if (Address == symbolAddress)
			return true;
		if (scopeAddress!=null && symbolAddress - scopeAddress == Address - ReferenceAddress)
			return true;
		return false;
	}
}

namespace VisualGDB.TestEngine
{
	/// <summary>
	/// Lists the derived types so XmlSerializer can read and write them through the abstract type.
	/// </summary>
	[XmlInclude(typeof(TestDiscoverer.SymbolBasedScopeDiscoverer))]
	[XmlInclude(typeof(TestDiscoverer.SymbolBasedScopedTestDiscoverer))]
	[XmlInclude(typeof(TestDiscoverer.OutputBasedTestDiscoverer))]
	[XmlInclude(typeof(ESPIDFTestDiscoverer))]
	public abstract class TestDiscoverer
	{
		public const string ExecutorURI = "executor://VisualGDB/TestRunner";
		public const string TestContainerFileExtension = ".vgdbtestcontainer";
		/// <summary>
		/// When set, regexes are matched against the demangled symbol names instead of the raw
		/// ones.
		/// </summary>
		public bool TargetDemangledNames;
		public abstract void DiscoverTests(DiscoveryContext ctx, string scopeName);
		
		public abstract class TestScopeDiscoverer : TestDiscoverer
		{
			/// <summary>
			/// Each child gets the same context and scope name, in list order.
			/// </summary>
			protected void CallNestedDiscoverers(DiscoveryContext ctx, string scopeName)
			{
				foreach (var nd in Discoverers)
					nd.DiscoverTests(ctx, scopeName);
			}
			public List<TestDiscoverer> Discoverers = new List<TestDiscoverer>();
		}
		public class SymbolBasedScopeDiscoverer : TestScopeDiscoverer
		{
			public SerializableRegex ScopeSymbolRegex;
			/// <summary>
			/// Index of the match group whose value becomes the scope name.
			/// </summary>
			public int ScopeSymbolGroup;
			public int ExpectedSymbolType;
			public override void DiscoverTests(DiscoveryContext ctx, string scopeName)
			{
				foreach (var s in ctx.Symbols)
				{
					var name = s.Name;
					if (TargetDemangledNames)
						name = ctx.Demangled(name);					
					var m = ScopeSymbolRegex.Match(name);
					// Nested discoverers run once for every matching symbol of the accepted kind,
					// so the same scope can be searched more than once.
					if (ExpectedSymbolType == (int)SymbolType.Any || ExpectedSymbolType == (int)s.Kind)
						if (m.Success)
							CallNestedDiscoverers(ctx, m.Groups[ScopeSymbolGroup].Value);
				}
			}
		}
		public class SymbolBasedScopedTestDiscoverer : TestDiscoverer
		{
			public string TestSymbolRegex;
			public string UniqueNameFormat, SecondaryIDFormat, UserFriendlyNameFormat, ShortUserFriendlyNameFormat;
			public string ReferenceSymbolName;	//If not empty, the test address will be offset by the value of the symbol address with this name
			public string LocationSymbolFormat;	//Format for the symbol holding addresses with matched filename/line number
			public override void DiscoverTests(DiscoveryContext ctx, string scopeName)
			{
				// The scope name goes into the pattern as is, and a null scope becomes empty. For
				// example, "Test_$(Scope)_(\w+)" with scope "Math" becomes "Test_Math_(\w+)".
				var regex = new Regex(TestSymbolRegex.Replace("$(Scope)", scopeName ?? ""));
				ulong refAddress = 0;
				if (!string.IsNullOrEmpty(ReferenceSymbolName))
					refAddress = ctx.Symbols.FirstOrDefault(s=>s.Name == ReferenceSymbolName).Address;
				foreach (var s in ctx.Symbols)
				{
					var name = s.Name;
					if (TargetDemangledNames)
						name = ctx.Demangled(name);
					var m = regex.Match(name);
					if (!m.Success)
						continue;
					// Format argument 0 is the scope, 1 the whole match, and 2 onward the regex
					// groups. Scope "Math" and symbol "Test_Math_Add" give
					// {"Math","Test_Math_Add","Add"}, so "{0}.{2}" yields "Math.Add".
					var groups = new string[] { scopeName }.Concat(m.Groups.OfType<Group>().Select(g=>g.Value)).ToArray();
					TestCaseInfo test = new TestCaseInfo() { Address = s.Address, UniqueName = string.Format(UniqueNameFormat, groups), ReferenceAddress = refAddress };
					if(SecondaryIDFormat != null)
						test.SecondaryId = string.Format(SecondaryIDFormat, groups);
					// With mangled test names the short format is used when it is present.
					string nameTemplate = !ctx.MangleTestNames ? UserFriendlyNameFormat : (ShortUserFriendlyNameFormat ?? UserFriendlyNameFormat);
					if (!string.IsNullOrEmpty(nameTemplate))
						test.DisplayName = string.Format(nameTemplate, groups);
					else
						test.DisplayName = test.UniqueName;
					// Any exception during the location lookup is ignored, and the test is still
					// added without a source file or line.
					try
					{
						string locSymbol;
						ulong locSymbolAddr;
						if (!string.IsNullOrEmpty(LocationSymbolFormat))
						{
							locSymbol = string.Format(LocationSymbolFormat, groups);
							// The named symbol is looked up first, then the implicit scope line
							// symbols. If neither has it, the address stays 0 and no location is
							// set.
							if (!ctx.SymbolsByName.TryGetValue(locSymbol, out locSymbolAddr))
								ctx.ImplicitScopeLineSymbols.TryGetValue(locSymbol, out locSymbolAddr);
						}
						else
							locSymbolAddr = s.Address;
						if (locSymbolAddr != 0)
						{
							SourceLocation2 linfo;
							// The text stored at the address is parsed into a file path and line
							// number.
							if (ctx.AddressesInSpace.TryGetValue(locSymbolAddr, out var locText) && ctx.TryDecodeLineInfo(locText, out linfo))
							{
								test.SourceFile = ctx.NormalizePath(linfo.FilePath);
								test.SourceLine = linfo.Line;
							}
						}
					}
					catch { }
					ctx.AddTest(test);
				}
			}

		}
		public class OutputBasedTestDiscoverer : TestDiscoverer
		{
			public string CommandLineArguments;
			public string TestGroupRegex;			//Optional, used to match entire test scopes. First match group should be an unique group name.
			public string TestRegex;
			public string UniqueNameFormat, SecondaryIDFormat, StructuredInternalNameFormat, UserFriendlyNameFormat, ShortUserFriendlyNameFormat;
			public string LocationSymbolFormat;		//Format for the symbol holding addresses with matched filename/line number
			public int AttributeListGroup;			//Group that contains attributes, separated by AttributeSeparator characters
			public override void DiscoverTests(DiscoveryContext ctx, string scopeName)
			{
				// Each entry of the returned output is matched as one line.
				var data = ctx.RunCommandLineTool(CommandLineArguments);
				if (data == null)
					throw new Exception("Failed to run unit test executable to discover tests");
				var testRegex = new Regex(TestRegex);
				var testGroupRegex = string.IsNullOrEmpty(TestGroupRegex) ? null : new Regex(TestGroupRegex);
				// Maps each name to its address; when names repeat, the last symbol wins.
				Dictionary<string, ulong> symbols = new Dictionary<string, ulong>();
				foreach (var s in ctx.Symbols)
				{
					var name = s.Name;
					if (TargetDemangledNames)
						name = ctx.Demangled(name);
					symbols[name] = s.Address;
				}
				//We should avoid modifying input arrays right away, because some scope discoverers might call it multiple times for each scope object file.
				List<TestCaseInfo> newTests = new List<TestCaseInfo>();
				{
					// Stays set across entries, so the latest group header applies to every
					// following test until the next header.
					string[] scopeGroups = null;
					foreach (var entry in data)
					{
						Match m = testGroupRegex?.Match(entry);
						if (m?.Success == true)
							scopeGroups = m.Groups.OfType<Group>().Select(g => g.Value).ToArray();
						m = testRegex.Match(entry);
						if (m.Success)
						{
							// Group values come before the test's own groups. With header groups
							// {"Suite: Math","Math"} and test groups {"  Add","Add"}, the formats
							// see {"Suite: Math","Math","  Add","Add"}. Without a group match,
							// index 0 is the test's whole match.
							var groups = (scopeGroups ?? new string[0]).Concat(m.Groups.OfType<Group>().Select(g => g.Value)).ToArray();
							TestCaseInfo test = new TestCaseInfo() { UniqueName = string.Format(UniqueNameFormat, groups), DisplayName = string.Format(!ctx.MangleTestNames ? UserFriendlyNameFormat : (ShortUserFriendlyNameFormat ?? UserFriendlyNameFormat), groups) };
							if (SecondaryIDFormat != null)
								test.SecondaryId = string.Format(SecondaryIDFormat, groups);
							if (StructuredInternalNameFormat != null)
								test.StructuredName = string.Format(StructuredInternalNameFormat, groups);	//Empty but non-null string should be a special case so that we don't have to specify the same format twice
							else
								test.StructuredName = test.UniqueName;
							if (!string.IsNullOrEmpty(LocationSymbolFormat))
							{
								// Address is set only when a location decodes. Otherwise it stays
								// 0, so MatchesAddress never matches the test.
								if (symbols.TryGetValue(string.Format(LocationSymbolFormat, groups), out var addr))
								{
									try
									{
										SourceLocation2 linfo;
										if ( addr!=0 && ctx.AddressesInSpace.TryGetValue(addr, out var locText) && ctx.TryDecodeLineInfo(locText, out linfo))
										{
											test.SourceFile = ctx.NormalizePath(linfo.FilePath);
											test.SourceLine = linfo.Line;
											test.Address = addr;
										}
									}
									catch { }
								}
							}
							if (AttributeListGroup > 0)
								test.Attributes = m.Groups[AttributeListGroup].Value.Split(',').Select(s => s.Trim()).Where(s => s != "").ToArray();
							newTests.Add(test);
						}
					}
					// Tests are added only after all of the output has been parsed.
					foreach (var t in newTests)
						ctx.AddTest(t);
				}
			}
		}
	}

	[XmlInclude(typeof(TestAttributeDiscoverer.SymbolBasedAttributeDiscoverer))]
	public abstract class TestAttributeDiscoverer
	{
		public abstract void DiscoverAttributes(DiscoveryContext ctx, List<TestCaseInfo> discoveredTests);
		public class SymbolBasedAttributeDiscoverer : TestAttributeDiscoverer
		{
			public string AttributeDeclarationSymbol;
			/// <summary>
			/// Semicolon-separated names that are removed from each attribute list.
			/// </summary>
			public string AttributeBlacklist = "void";
			public char AttributeSepataror = ',';

			public override void DiscoverAttributes(DiscoveryContext ctx, List<TestCaseInfo> discoveredTests)
			{
				var regex = new Regex(AttributeDeclarationSymbol);
				var mappings = new Dictionary<string, int>();
				for (int i = 0; i < discoveredTests.Count; i++)
				{
					// Each test is indexed by its unique name and by that name with "::" replaced
					// by "_". A null name maps to "", and for duplicate names the later test wins.
					mappings[discoveredTests[i].UniqueName ?? ""] = i;
					mappings[discoveredTests[i].UniqueName?.Replace("::", "_") ?? ""] = i;
				}
				foreach (var st in ctx.Symbols)
				{
					// Always uses demangled names. Group 1 must match a test name and group 2 the
					// attribute list.
					var m = regex.Match(ctx.Demangled(st.Name));
					if (m.Success)
					{
						if (mappings.TryGetValue(m.Groups[1].Value, out int index))
						{
							var test = discoveredTests[index];
							// Replaces any earlier attributes. Except also drops duplicates, so
							// "fast, void, fast" gives {"fast"}.
							test.Attributes = m.Groups[2].Value.Split(AttributeSepataror).Select(s => s.Trim()).Except(AttributeBlacklist.Split(';')).ToArray();
							// The modified copy is written back because TestCaseInfo is a struct.
							discoveredTests[index] = test;
						}
					}
				}
			}
		}
	}
}//namespace VisualGDB.TestEngine
