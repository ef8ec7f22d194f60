using System;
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
			Assert.True(log.Errors.Length < 10);
		}
	}
}
