/*
 * Starts the engine host as its own process over a .NET remoting IPC channel, has it build a code
 * database for a two-file C++ project in a temporary directory, and asks it the questions the
 * language service asks. EngineHostProject is an xUnit class fixture, so one host and one database
 * serve every test in CodeDatabaseOverIpcTests, and Dispose releases them. Each query goes through
 * ExecuteWithRetry on Factory or Database, and offsets come from OffsetOf on the constant texts.
 * Tests that change a file's text with SetBufferText reset it to null in finally, so later tests
 * see the file as written on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Xunit;

namespace Core.Tests.EngineHost
{
	/// <summary>
	/// Starts the built engine host (CppEngineHost.exe, under Mono here) the way the language
	/// service starts it, has it create the code database of a small C++ project and parse it with
	/// libclang, and keeps the connection for the tests.
	/// </summary>
	public sealed class EngineHostProject : IDisposable
	{
		/// <summary>
		/// Each fixture gets its own directory under the temp path. Dispose deletes it together
		/// with everything the database wrote there.
		/// </summary>
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "cppengine-" + Guid.NewGuid().ToString("N"));
		public readonly string Header, Source;
		internal readonly ExecutionManager.ProcessExecutionManager Manager;
		internal readonly RemoteObjectHolder<CodeDatabase> Factory;
		internal readonly RemoteObjectHolder<DirectoryMatcher> Database;
		/// <summary>
		/// Set by Factory's creation callback when that callback starts the host.
		/// </summary>
		public System.Diagnostics.Process Host;

		// A class in a header and a function in a source file that calls it.
		public const string HeaderText =
			"#pragma once\n" +
			"class Calculator\n" +
			"{\n" +
			"public:\n" +
			"\tint Add(int a, int b) { return a + b; }\n" +
			"\tint Twice(int x) { return Add(x, x); }\n" +
			"};\n";
		public const string SourceText =
			"#include \"calc.h\"\n" +
			"\n" +
			"int Compute()\n" +
			"{\n" +
			"\tCalculator c;\n" +
			"\treturn c.Add(2, 3);\n" +
			"}\n";

		public EngineHostProject()
		{
			// The files are written first, so they exist before the database is created and starts
			// indexing.
			Directory.CreateDirectory(Dir);
			Header = Path.Combine(Dir, "calc.h");
			Source = Path.Combine(Dir, "main.cpp");
			File.WriteAllText(Header, HeaderText);
			File.WriteAllText(Source, SourceText);

			// As CppLanguageServiceObject.CreateRemoteCodeDatabaseFactory does it.
			if (ChannelServices.GetChannel("ipc") == null)
				ChannelServices.RegisterChannel(new IpcChannel(), false);
			// The check above keeps a second fixture in the same process from registering the ipc
			// channel again, which RegisterChannel refuses.
			Manager = new ExecutionManager.ProcessExecutionManager();
			// StartRemotingEngine returns the host process and an IPC port name, and AttachRemote
			// uses both to reach the CodeDatabase in that process.
			Factory = new RemoteObjectHolder<CodeDatabase>(Manager, () =>
			{
				Host = CodeDatabase.StartRemotingEngine("CppEngineHost.exe", out string ipcPortName);
				return Manager.AttachRemote<CodeDatabase>(Host, ipcPortName);
			}, false);

			// As ProjectJalsaVioBackend.CreateDatabase does it.
			Database = new RemoteObjectHolder<DirectoryMatcher>(Factory.executionManager, () => Factory.ExecuteWithRetry<DirectoryMatcher>(factory =>
			{
				// The C flags come first, then the C++ flags with -I on the project directory so
				// the include of calc.h resolves. A fresh database must report state 0, and
				// SetSources must report one file.
				var db = factory.CreateDatabase(Path.Combine(Dir, "db"), new[] { "-std=c11" }, new[] { "-std=c++11", "-I" + Dir }, null, "calc", false, false);
				Assert.Equal(0, db.GetState());
				var sources = new SourceFileList.Builder();
				sources.Add(Source, null);
				Assert.Equal(1, db.SetSources(sources.Build()));
				db.StartIndexing();
				return db;
			}, FeatureState.Default2), true);
		}

		/// <summary>The translation unit a file is parsed in, looked up as the language service opens a file.</summary>
		internal DocumentHandle OpenFile(string path)
		{
			// The lookup runs in the host and returns a worker. Its result is waited for for up to
			// 60000 ms and must be a valid handle.
			var worker = Database.ExecuteWithRetry<LookupWorker>(k => k.FindTranslationUnit(path, true, true, false, default(DocumentHandle), true, true), FeatureState.Default2);
			Assert.True(worker.TryGetResult(60000, out DocumentHandle handle, out _));
			Assert.True(handle.IsValid());
			return handle;
		}

		/// <summary>The byte offset of the n-th occurrence (0-based) of text in a file's text.</summary>
		public static int OffsetOf(string fileText, string text, int occurrence = 0)
		{
			// Starting at -1 makes the first search begin at 0, and each later pass starts one
			// past the previous match, so overlapping matches count: OffsetOf("aaa", "aa", 1)
			// returns 1.
			int offset = -1;
			for (int i = 0; i <= occurrence; i++)
				offset = fileText.IndexOf(text, offset + 1, StringComparison.Ordinal);
			// Text that is not found fails the test instead of returning -1.
			Assert.True(offset >= 0, text + " is not in the file");
			return offset;
		}

		/// <summary>
		/// Releases the remote objects in the reverse order of their creation, then disposes the
		/// manager, kills the host if it is still running, and deletes the directory.
		/// </summary>
		public void Dispose()
		{
			Database.TryRelease();
			Factory.TryRelease();
			Manager.Dispose();
			// HasExited or Kill throws InvalidOperationException when the process is already gone,
			// and that exception is ignored.
			try
			{
				if (Host != null && !Host.HasExited)
					Host.Kill();
			}
			catch (InvalidOperationException)
			{
			}
			Directory.Delete(Dir, true);
		}
	}

	/// <summary>
	/// Asks the engine host, from the language service's side and over IPC, for what the language
	/// service shows: the symbols of a file, completions, the definition of a call, its references.
	/// </summary>
	public class CodeDatabaseOverIpcTests : IClassFixture<EngineHostProject>
	{
		readonly EngineHostProject _Project;

		public CodeDatabaseOverIpcTests(EngineHostProject project)
		{
			_Project = project;
		}

		[Fact]
		public void HostRunsInItsOwnProcess()
		{
			// A nonzero keyword count shows that the remote call was answered, and the host's
			// process id differs from this test's.
			var host = _Project.Factory.ExecuteWithRetry<int>(db => db.GetKeywords().Length, FeatureState.Default2);
			Assert.True(host > 0);
			Assert.NotNull(_Project.Host);
			Assert.NotEqual(System.Diagnostics.Process.GetCurrentProcess().Id, _Project.Host.Id);
			Assert.False(_Project.Host.HasExited);
		}

		[Fact]
		public void SymbolsOfAHeaderComeFromTheSourceThatIncludesIt()
		{
			// Opening the header gives main.cpp as its translation unit, because the header is
			// parsed as part of the source that includes it.
			var handle = _Project.OpenFile(_Project.Header);
			Assert.Equal(_Project.Source, handle.SourceFile);
			// The parsed unit lives in the host. Its results are exported by a second remote call,
			// and the unit is disposed right after.
			var parsed = _Project.Database.ExecuteWithRetry<ParsedTranslationUnit>(k => k.Parse(handle, _Project.Header, true, ParseFlags.All), FeatureState.Default2);
			var results = _Project.Database.ExecuteWithRetry<ParsedTranslationUnit.ParseResults>(k => parsed.ExportResults(), FeatureState.Default2);
			parsed.Dispose();

			// The names are sorted before the comparison, so the order the engine reports them in
			// does not matter.
			Assert.Equal(new[] { "Calculator", "Calculator::Add", "Calculator::Twice" }, results.Names.OrderBy(n => n).ToArray());
			// DebugData.Read decodes the exported block into a symbol table keyed by id and a
			// parse tree whose nodes carry symbol ids and offsets.
			var data = DebugData.Read(results.DebugBlock);
			var add = data.Symbols.Values.Single(s => s.Name == "Calculator::Add");
			Assert.Equal("Calculator::Add(int, int)", add.DisplayName);
			// The call of Add inside Twice is a token of the header that names the same symbol.
			uint addId = data.Symbols.Single(s => s.Value.Name == "Calculator::Add").Key;
			Assert.Contains(data.ParseTree.Nodes, n => n.SymbolId == addId && n.Offset == EngineHostProject.OffsetOf(EngineHostProject.HeaderText, "Add(x, x)"));
		}

		[Fact]
		public void CompletionAfterAMemberAccessListsTheMembers()
		{
			var handle = _Project.OpenFile(_Project.Source);
			// Line 5 (0-based) is "\treturn c.Add(2, 3);": complete right after "c.".
			CompletionFlags flags = CompletionFlags.IncludeMacros | CompletionFlags.IncludeCodePatterns | CompletionFlags.IncludeBriefComments | CompletionFlags.IncludeGlobals;
			// The tab counts as one character, so the column is 10. Compute is a global function
			// and must not appear among the members of c.
			var list = _Project.Database.ExecuteWithRetry<CompletionSuggestions>(k => k.GetCompletions(handle, _Project.Source, 5, "\treturn c.".Length, (int)flags, null), FeatureState.Default2);

			Assert.Contains(list.Items, i => i.Name == "Add" && i.Text == "int Add(int a, int b)");
			Assert.Contains(list.Items, i => i.Name == "Twice" && i.ResultType == "int");
			Assert.DoesNotContain(list.Items, i => i.Name == "Compute");
		}

		[Fact]
		public void FunctionTableGivesTheParameterNamesOfEachFunction()
		{
			var handle = _Project.OpenFile(_Project.Header);
			var parsed = _Project.Database.ExecuteWithRetry<ParsedTranslationUnit>(k => k.Parse(handle, _Project.Header, false, ParseFlags.All), FeatureState.Default2);
			var results = _Project.Database.ExecuteWithRetry<ParsedTranslationUnit.ParseResults>(k => parsed.ExportResults(), FeatureState.Default2);
			parsed.Dispose();

			// As the doxygen comment generator reads it.
			var data = DebugData.Read(results.DebugBlock);
			// Function entries are matched by the offset of the method name in the header.
			// Argument names are ids into the string table, read through data.Strings.
			var add = data.FunctionTable.Entries.Single(f => f.Offset == EngineHostProject.OffsetOf(EngineHostProject.HeaderText, "Add(int a"));
			Assert.Equal(new[] { "a", "b" }, add.ArgumentNameIds.Select(id => data.Strings[id].GetText()).ToArray());
			Assert.True(add.HasReturnValue);
		}

		[Fact]
		public void ConstructorFromUseKnowsTheClassAndTheArgumentTypes()
		{
			var handle = _Project.OpenFile(_Project.Source);
			// The appended function exists only in the buffer text given to SetBufferText, never
			// on disk, and end is the offset just past "3.5)".
			string text = EngineHostProject.SourceText + "Calculator Make()\n{\n\treturn Calculator(2, 3.5);\n}\n";
			int end = EngineHostProject.OffsetOf(text, "3.5)") + "3.5)".Length;
			_Project.Database.ExecuteWithRetry<int>(k => { k.SetBufferText(_Project.Source, text); return 0; }, FeatureState.Default2);
			try
			{
				// As ProjectJalsaVioBackend.GetFunctionStubSource reads it for the constructor wizard.
				var data = _Project.Database.ExecuteWithRetry<byte[]>(k => k.GetConstructorFromUse(handle, _Project.Source, end), FeatureState.Default2);
				// The reply is a raw block read from offset 0 as a ClassSymbol: the class with its
				// header path, and for each argument its expression text and its first deduced
				// type.
				var symbol = RawBlockReader.Deserialize<ClassSymbol>(data, 0);
				Assert.Equal("Calculator", symbol.Scope.QualifiedName);
				Assert.Equal(_Project.Header, symbol.Scope.FilePath);
				Assert.Equal(new[] { "2", "3.5" }, symbol.Arguments.Select(a => a.Expression).ToArray());
				Assert.Equal(new[] { "int", "double" }, symbol.Arguments.Select(a => a.Types[0]).ToArray());
			}
			finally
			{
				_Project.Database.ExecuteWithRetry<int>(k => { k.SetBufferText(_Project.Source, null); return 0; }, FeatureState.Default2);
			}
		}

		[Fact]
		public void FunctionFromUseKnowsTheArgumentsAndTheExpectedResult()
		{
			var handle = _Project.OpenFile(_Project.Source);
			string text = EngineHostProject.SourceText + "int Use()\n{\n\tint r = Missing(2, 3.5);\n\treturn r;\n}\n";
			int name = EngineHostProject.OffsetOf(text, "Missing(");
			// Unlike the constructor test, end stops just after "3.5", before the closing
			// parenthesis. statement is where the enclosing declaration "int r" begins, and
			// TypeNames[0] must be int, the type of the variable the result is assigned to.
			int end = EngineHostProject.OffsetOf(text, "3.5)") + "3.5".Length;
			int statement = EngineHostProject.OffsetOf(text, "int r");
			_Project.Database.ExecuteWithRetry<int>(k => { k.SetBufferText(_Project.Source, text); return 0; }, FeatureState.Default2);
			try
			{
				// As ProjectJalsaVioBackend.GetFunctionStubInfo reads it for the create-from-use fix.
				var data = _Project.Database.ExecuteWithRetry<byte[]>(k => k.GetFunctionFromUse(handle, _Project.Source, name, "Missing".Length, end, statement), FeatureState.Default2);
				var model = RawBlockReader.Deserialize<CodeModel2>(data, 0);
				Assert.Equal(CodeModel2.TargetKind.None, model.Kind);
				Assert.Equal(new[] { "int", "double" }, model.Arguments.Select(a => a.Types[0]).ToArray());
				Assert.Equal("int", model.TypeNames[0]);
			}
			finally
			{
				_Project.Database.ExecuteWithRetry<int>(k => { k.SetBufferText(_Project.Source, null); return 0; }, FeatureState.Default2);
			}
		}

		[Fact]
		public void ArgumentHintInACallListsTheMethodAndTheCurrentArgument()
		{
			var handle = _Project.OpenFile(_Project.Source);
			// Line 5 (0-based) is "\treturn c.Add(2, 3);": the caret is on the second argument.
			var hints = _Project.Database.ExecuteWithRetry<ArgumentHintResult>(k => k.GetArgumentHints(handle, _Project.Source, 5, "\treturn c.Add(2, ".Length, false, false, null), FeatureState.Default2);

			var add = Assert.Single(hints.Entries, e => e.Name == "Add");
			Assert.Equal(new[] { "a", "b" }, add.Parameters.Select(p => p.Name).ToArray());
			Assert.Equal(new[] { "int", "int" }, add.Parameters.Select(p => p.Type).ToArray());
			// CurrentParameter 1 is the second argument, counted from 0. i and b are compared with
			// 6 and with the length of "\treturn c.Add", which is 13.
			Assert.Equal(1, hints.CurrentParameter);
			Assert.Equal(6, hints.i);
			Assert.Equal("\treturn c.Add".Length, hints.b);
		}

		[Fact]
		public void AutoVariableTypeIsTheDeducedOne()
		{
			var handle = _Project.OpenFile(_Project.Source);
			string text = EngineHostProject.SourceText.Replace("\tCalculator c;\n", "\tCalculator c;\n\tauto sum_1 = c.Add(1, 2);\n");
			// As SourceFileSession.ResolveAutoExpression asks for it, with the variable renamed in a copy of the text.
			var result = _Project.Database.ExecuteWithRetry<DirectoryMatcher.TypeQueryResult>(k => k.GetDeclarationType(handle, _Project.Source, 5, 0, 0, "sum_1", text), FeatureState.Default2);
			Assert.Equal("int", result.Type);
		}

		[Fact]
		public void DefinitionOfACallIsTheMethodInTheHeader()
		{
			var handle = _Project.OpenFile(_Project.Source);
			var parsed = _Project.Database.ExecuteWithRetry<ParsedTranslationUnit>(k => k.Parse(handle, _Project.Source, true, ParseFlags.All), FeatureState.Default2);
			try
			{
				// call is the offset of the call's name in the source as written on disk. It is
				// passed both as the position to resolve and as the last argument.
				int call = EngineHostProject.OffsetOf(EngineHostProject.SourceText, "Add(2, 3)");
				// As ProjectJalsaVioBackend.ResolveSymbols asks for it on go-to-definition.
				var symbols = _Project.Database.ExecuteWithRetry<SymbolLookup[]>(k => k.LookupEntity(handle, _Project.Source, call, null, (int)CodeCompletionMode.Navigation, parsed, call), FeatureState.Default2);
				var symbol = Assert.Single(symbols);
				Assert.Equal("Calculator::Add(int, int)", symbol.DescribeSymbol());

				// Asking in Definition mode gives exactly one occurrence: the inline body in the
				// header, at the offset of "Add(int a".
				var details = _Project.Database.ExecuteWithRetry<DirectoryMatcher.SymbolDefinitions>(k => parsed.FindOccurrences(symbol, _Project.Source, false, (int)ExpressionMode.Definition), FeatureState.Default2);
				var definition = Assert.Single(details.Occurrences);
				Assert.True(definition.IsDefinition());
				Assert.Equal(_Project.Header, definition.FilePath);
				Assert.Equal(EngineHostProject.OffsetOf(EngineHostProject.HeaderText, "Add(int a"), definition.Offset);
			}
			finally
			{
				parsed.Dispose();
			}
		}

		[Fact]
		public void ReferencesOfAMethodAreFoundInEveryFile()
		{
			var handle = _Project.OpenFile(_Project.Source);
			int call = EngineHostProject.OffsetOf(EngineHostProject.SourceText, "Add(2, 3)");
			var parsed = _Project.Database.ExecuteWithRetry<ParsedTranslationUnit>(k => k.Parse(handle, _Project.Source, false, ParseFlags.All), FeatureState.Default2);
			SymbolLookup symbol;
			try
			{
				// The symbol is resolved and the parsed unit disposed before the search starts,
				// and from then on only the symbol's location key is used.
				symbol = _Project.Database.ExecuteWithRetry<SymbolLookup[]>(k => k.LookupEntity(handle, _Project.Source, call, null, (int)CodeCompletionMode.References, parsed, call), FeatureState.Default2)[0];
			}
			finally
			{
				parsed.Dispose();
			}

			// As GlobalSymbolSearch runs a references search of the project: start, poll, read.
			var search = _Project.Database.ExecuteWithRetry<DirectoryMatcher.EngineSearch>(k => k.StartSearch(SearchFlags.None,
				new[] { new DirectoryMatcher.k4 { a = CodeMapRelationKind.References, b = symbol.ToLocationKey() } },
				new OperationTitle(LogCategory.Console, "Find all references")), FeatureState.Default2);
			// Polls up to 600 times, 100 ms each, about one minute. The out value complete then
			// tells whether the search finished, and the test asserts that it did.
			for (int i = 0; i < 600 && !search.WaitForCompletion(100); i++)
			{
			}
			var found = search.GetResults(0, out bool complete);
			search.Dispose();

			Assert.True(complete);
			// The results are compared as file:offset strings in ordinal order: the definition and
			// the call inside Twice in calc.h, and the call in main.cpp.
			var places = found.Select(e => Path.GetFileName(e.FilePath) + ":" + e.Offset).OrderBy(p => p, StringComparer.Ordinal).ToArray();
			Assert.Equal(new[]
			{
				"calc.h:" + EngineHostProject.OffsetOf(EngineHostProject.HeaderText, "Add(int a"),
				"calc.h:" + EngineHostProject.OffsetOf(EngineHostProject.HeaderText, "Add(x, x)"),
				"main.cpp:" + call,
			}.OrderBy(p => p, StringComparer.Ordinal), places);
			// The call in main.cpp lies inside Compute, so InCallable holds, and the entry at
			// "Add(int a" is marked as a definition.
			Assert.True(found.Single(e => e.FilePath == _Project.Source).InCallable);
			Assert.True(found.Single(e => e.Offset == EngineHostProject.OffsetOf(EngineHostProject.HeaderText, "Add(int a")).Entity.IsDefinition);
		}

		[Fact]
		public void DataObjectOfAClassHasItsPlaceAndMembers()
		{
			var handle = _Project.OpenFile(_Project.Source);
			// NoSuchThing is asked for as well, yet the reply holds just one named value, so an
			// unknown name adds nothing.
			var data = _Project.Database.ExecuteWithRetry<byte[]>(k => k.GetDataObjects(handle, _Project.Source, new[] { "Calculator", "NoSuchThing" }), FeatureState.Default2);

			// The layout ObjectDeserializer reads: the file table, then the named values.
			int o = 0;
			// The file table is a count followed by index and path pairs. Each path is stored at
			// the index its pair names, not in reading order.
			var files = new string[RawBlock.ReadInt32(data, ref o)];
			for (int i = 0; i < files.Length; i++)
			{
				int index = RawBlock.ReadInt32(data, ref o);
				files[index] = RawBlock.ReadString(data, ref o);
			}
			// One named value follows: its name, a kind byte of 6, a count of group strings that
			// are skipped, and then its fields.
			Assert.Equal(1, RawBlock.ReadInt32(data, ref o));
			Assert.Equal("Calculator", RawBlock.ReadString(data, ref o));
			Assert.Equal(6, RawBlock.ReadByte(data, ref o));
			int groups = RawBlock.ReadInt32(data, ref o);
			for (int i = 0; i < groups; i++)
				RawBlock.ReadString(data, ref o);
			int fields = RawBlock.ReadInt32(data, ref o);
			var names = new System.Collections.Generic.List<string>();
			for (int i = 0; i < fields; i++)
			{
				string field = RawBlock.ReadString(data, ref o);
				// Each field is a name followed by a kind byte. Location (kind 4) is a file index
				// and two integers, here 2 and 7. Members (kind 5) is a count of named values, and
				// any other field is an int for kind 1 or a string otherwise.
				byte kind = RawBlock.ReadByte(data, ref o);
				if (field == "$FQN")
					Assert.Equal("Calculator", RawBlock.ReadString(data, ref o));
				else if (field == "Location")
				{
					Assert.Equal(4, kind);
					Assert.Equal(_Project.Header, files[RawBlock.ReadInt32(data, ref o)]);
					Assert.Equal(2, RawBlock.ReadInt32(data, ref o));
					Assert.Equal(7, RawBlock.ReadInt32(data, ref o));
				}
				else if (field == "Members")
				{
					Assert.Equal(5, kind);
					int count = RawBlock.ReadInt32(data, ref o);
					for (int j = 0; j < count; j++)
					{
						names.Add(RawBlock.ReadString(data, ref o));
						SkipValue(data, ref o);
					}
				}
				else if (kind == 1)
					RawBlock.ReadInt32(data, ref o);
				else
					RawBlock.ReadString(data, ref o);
			}
			// Every byte must be consumed, which shows that the walk above matched the layout
			// exactly.
			Assert.Equal(data.Length, o);
			Assert.Contains("Add", names);
			Assert.Contains("Twice", names);
		}

		/// <summary>
		/// Skips one value by its kind byte: an int for 1, a string for 2, twelve bytes for 4, and
		/// for 5 or 6 a list of named values that may nest. Any other kind consumes only the kind
		/// byte.
		/// </summary>
		static void SkipValue(byte[] data, ref int o)
		{
			switch (RawBlock.ReadByte(data, ref o))
			{
				case 1:
					RawBlock.ReadInt32(data, ref o);
					break;
				case 2:
					RawBlock.ReadString(data, ref o);
					break;
				case 4:
					o += 12;
					break;
				case 5:
				case 6:
					// data[o - 1] is the kind byte just read, and it tells 6 from 5 in the shared
					// case. Only kind 6 carries group strings before its count.
					if (data[o - 1] == 6)
					{
						int groups = RawBlock.ReadInt32(data, ref o);
						for (int i = 0; i < groups; i++)
							RawBlock.ReadString(data, ref o);
					}
					int count = RawBlock.ReadInt32(data, ref o);
					for (int i = 0; i < count; i++)
					{
						RawBlock.ReadString(data, ref o);
						SkipValue(data, ref o);
					}
					break;
			}
		}
	}
}
