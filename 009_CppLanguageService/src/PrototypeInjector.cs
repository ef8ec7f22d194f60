/*
 * Finds where in a source file to inject Arduino function prototypes and returns that spot as a
 * byte offset, along with the file path and the given content. The text is parsed into statements
 * and walked with an IndentationRunner, and the first function statement found sets the point at
 * its first token. If there is none, the first line whose leading significant token is not a
 * comment or directive is used. When nothing matches or any exception occurs, it logs and returns
 * null.
 */
using System;
using System.Linq;

/// <summary>
/// Collection of functions that parse file content and locate where the Arduino function prototypes get injected
/// </summary>
internal static class PrototypeInjector
{
	/// <summary>
	/// Content is the content argument, passed through unchanged.
	/// </summary>
	public class InjectionPoint
	{
		public string FilePath;
		public int ByteOffset;
		public string Content;
	}
	public static InjectionPoint FindInjectionPoint(string filePathAndName, SourceText source, string content, EngineLogger.ILogScope logger)
	{
		try
		{
			using (logger.BeginOperation("Locating injection point for Arduino function prototypes..."))
			{
				var model = new CodeModel(null, false);
				// The same enumerated lines feed the statement builder and the fallback loop
				// below.
				var lines = model.EnumerateLines(source.Text, null, 0, int.MaxValue);
				using (var runner = new IndentationRunner(model.BuildStatements(lines, true, true), true, CppEngine.Statements.StatementFormattingSettings.Default, null, -1, -1))
				{
					for (;;)
					{
						var el = runner.Next();
						if (el == null) break;
						var function = el as FunctionStatement;
						// Non-function statements, and those whose first node has no positioned
						// line, are skipped; the positioned line supplies the absolute character
						// offset of its start.
						if (function == null || !(el.GetFirstNode().Line is CodeModel.PositionedLine line)) continue;
						// Example: a line starting at char 120 with the function's first token at
						// column 4 gives 124, which GetByteOffset turns into the byte offset that
						// is returned.
						var include_in = line.StartOffset + el.GetFirstNode().Token.Start;
						var pos_to_insert = source.GetByteOffset(include_in);
						logger.Info2(string.Format("Injecting function prototypes in {0} at byte offset {1} (global char offset {2}, line #{3})...", filePathAndName, pos_to_insert, include_in, line.LineNumber + 1));
						return new InjectionPoint { FilePath = filePathAndName, ByteOffset = pos_to_insert, Content = content };
					}
				}

				//fallback in case no functions have been found - insert the prototypes before the first line that is not a comment or a preprocessor directive
				foreach (var cp in lines)
				{
					// Default-category tokens are passed over to reach the first meaningful token
					// on the line.
					var first = cp.Value.FirstOrDefault(token => token.Category != CharClassifier.KeywordCategory.Default);
					if (first.Category == CharClassifier.KeywordCategory.None || first.Category == CharClassifier.KeywordCategory.Preprocessor || first.Category == CharClassifier.KeywordCategory.Comment)
						continue;
					// A line without an absolute offset ends the search, which leads to the null
					// result.
					if (!(cp.Key is CodeModel.PositionedLine line))
						break;
					var include_in = line.StartOffset + first.Start;
					var pos_to_insert = source.GetByteOffset(include_in);
					logger.Info2(string.Format("Injecting function prototypes at fallback location in {0} at byte offset {1} (global char offset {2}, line #{3})...", filePathAndName, pos_to_insert, include_in, line.LineNumber + 1));
					return new InjectionPoint { FilePath = filePathAndName, ByteOffset = pos_to_insert, Content = content };
				}
				logger.Info2("Could not locate any functions in " + filePathAndName);
				return null;
			}
		}
		catch (Exception ee)
		{
			// Failures are logged and give the same null result as finding no spot, so callers
			// need only check for null.
			logger.LogException(ee, "while trying to determine injection point for Arduino function prototypes");
			return null;
		}
	}
}
