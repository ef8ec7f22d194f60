/*
 * Two tests: one parses a three-line script that stops inside an open argument list and checks
 * that the error log holds some errors but not a flood of them; the other runs
 * SourceSearch.Execute on an existing temporary directory and checks that it throws while a file
 * already in that directory survives.
 */
using System;
using System.IO;
using Xunit;

namespace Core.Tests.Editor
{
	public class GeneratorParserTests
	{
		[Fact]
		public void ScriptEndingInsideAnUnclosedCallIsParsedWithoutFlooding()
		{
			var log = new ErrorLog();
			var parser = new GeneratorParser(new[] { "generator G(Entity e)", "{", "    f(a" }, log);

			// The user is still typing the call: a few errors are reported, not an endless run of them.
			parser.ParseGenerators();
			Assert.NotEmpty(log.Errors);
			// Both bounds matter: an empty log means the unclosed call went unreported, and ten or
			// more errors counts as flooding.
			Assert.True(log.Errors.Length < 10);
		}

		[Fact]
		public void RunningAScriptWithAnExistingScratchDirectoryLeavesItsFilesAlone()
		{
			// A new GUID in the name keeps the directory and its kept file the test's own.
			string dir = Path.Combine(Path.GetTempPath(), "refscript-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string kept = Path.Combine(dir, "kept.txt");
			File.WriteAllText(kept, "data");
			try
			{
				Assert.Throws<Exception>(() => SourceSearch.Execute(dir, "a.refscript", "a.c", "-", "-", "-", new[] { "f" }, m => { }, false));
				Assert.True(File.Exists(kept));
			}
			finally
			{
				// The recursive delete removes kept.txt as well, and runs even when an assertion
				// fails.
				Directory.Delete(dir, true);
			}
		}
	}
}
