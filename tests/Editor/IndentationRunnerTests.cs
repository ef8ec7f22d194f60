/*
 * Builds statement trees from C++ text with CodeModel and IndentationRunner, then checks their
 * shape and the indentation levels that formatting requests. LevelRecorder is a FormatVisitor that
 * keeps only the level asked for each line and ignores edits and scopes, so a test can compare the
 * levels line by line against an expected array.
 */
using System.Collections.Generic;
using System.Linq;
using CppEngine.Statements;
using Xunit;

namespace Core.Tests.Editor
{
	public class IndentationRunnerTests
	{
		/// <summary>Records the indentation level each line is given.</summary>
		class LevelRecorder : FormatVisitor
		{
			public readonly Dictionary<int, int> Levels = new Dictionary<int, int>();
			public EditorOptions Options => EditorOptions.None;
			public void QueueIndentEdit(CodeModel.CodeNode node, string text) { }
			public void QueueDedentEdit(CodeModel.CodeNode node, string text) { }
			public void QueueIndentLevels(CodeModel.CodeNode node, int count) => MarkLineOverride(node, count);
			/// <summary>
			/// Only nodes that are valid and start their line are recorded, and a later call for
			/// the same line overwrites the earlier level.
			/// </summary>
			public void MarkLineOverride(CodeModel.CodeNode node, int level)
			{
				if (node.IsValid() && node.StartsLine)
					SetLineOverride(node.Location.Line, level);
			}
			public void SetLineOverride(int line, int level) => Levels[line] = level;
			public void AddScope(CodeModel.CodeNode start, CodeModel.CodeNode end, bool isBlockScope) { }
		}

		/// <summary>
		/// ToList runs inside the using block, so every statement is read before the runner is
		/// disposed.
		/// </summary>
		static List<FormattableStatement> Read(string text)
		{
			var model = new CodeModel(null, false);
			using (var runner = new IndentationRunner(model.BuildStatements(model.EnumerateLines(text, null, 0, int.MaxValue), true, true), true, StatementFormattingSettings.Default, null, -1, -1))
				return runner.ReadStatements().ToList();
		}

		[Fact]
		public void AFunctionWithALoopAndASwitchIsIndentedByTheDefaultSettings()
		{
			string text = string.Join("\n",
				"int f(int a)",
				"{",
				"for (int i = 0; i < a; i++)",
				"{",
				"switch (i)",
				"{",
				"case 1:",
				"g();",
				"break;",
				"}",
				"}",
				"if (a)",
				"return 1;",
				"else",
				"return 2;",
				"}");
			var statements = Read(text);
			var function = Assert.IsType<FunctionStatement>(Assert.Single(statements));
			var loop = Assert.IsType<ControlStatement>(function.Body.Statements[0]);
			Assert.Equal("for", loop.Keyword);
			// The if/else pair is the second statement of the function body and is read as a
			// CompoundStatement.
			Assert.IsType<CompoundStatement>(function.Body.Statements[1]);

			var recorder = new LevelRecorder();
			function.h_2(StatementFormattingSettings.Default, 0, recorder);
			Assert.Equal(new[] { 0, 0, 1, 1, 2, 2, 2, 3, 3, 2, 1, 1, 2, 1, 2, 0 }, Enumerable.Range(0, 16).Select(l => recorder.Levels[l]).ToArray());
		}

		[Fact]
		public void PreprocessorLinesAreNoPartOfTheStatements()
		{
			// The #include line and the two-line #define joined by a backslash are left out, so
			// the function is the only statement.
			var statements = Read("#include <x.h>\n#define A(x) \\\n  (x + 1)\nvoid setup() {\n}\n");
			var function = Assert.IsType<FunctionStatement>(Assert.Single(statements));
			Assert.Equal("void", function.f_2().Value);
		}

		[Fact]
		public void ATypeBodyKeepsItsDeclaratorsAndABracedInitializerIsADeclaration()
		{
			var statements = Read("struct S {\nint x;\n} s;\nint v[] = {\n1, 2\n};");
			var type = Assert.IsType<TypeBodyStatement>(statements[0]);
			Assert.Equal("s", type.Trailer[0].Value);
			var declaration = Assert.IsType<DeclarationStatement>(statements[1]);
			var body = Assert.IsType<BodyDeclaration>(declaration.Declaration);
			Assert.Equal(5, body.Close.Location.Line);
		}
	}
}
