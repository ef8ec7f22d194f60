/*
 * Finds the offset in one source text where Arduino function prototypes are to be inserted, and
 * returns it with the file name and prototype text. The text is parsed into top-level items, and
 * the formatted statements are scanned for the first expression statement that lies inside a
 * function declaration. If there is none, a second pass over the raw items takes the first one
 * that starts with a real token, as long as that item is a function declaration. When neither pass
 * finds a place, or anything throws, the result is logged and null is returned.
 */
using System.Linq;

static class ArduinoPrototypeLocator
{
	public class InjectionPoint
	{
		public string FileName;
		public int ByteOffset;
		public string PrototypeText;
	}

	public static InjectionPoint FindInjectionPoint(string filename, JalsaVioBackend.SourceText file, string prototypeText, EngineLogger.ILogScope trace)
	{
		try
		{
			using (trace.TrackOperation("Locating injection point for Arduino function prototypes..."))
			{
				var parser = new ParseTree(null, false);
				var functions = parser.Enumerate(file.Text, null, 0, int.MaxValue);
				using (var enumerator = new ItemFormatter(parser.VisitShallow(functions, true, true), true, CppEngine.Statements.StatementFormattingSettings.Default, null, -1, -1))
				{
					IndentedItem stmt;
					while ((stmt = enumerator.ReadTransformed()) != null)
					{
						ExpressionNode b0;
						ParseTree.FunctionDeclaration fn;
						if ((b0 = stmt as ExpressionNode) != null && (fn = stmt.GetCodeRange().Block as ParseTree.FunctionDeclaration) != null)
						{
							// The statement range is relative to its enclosing function, so the
							// function start is added. For example, a function at 100 with a
							// statement at 12 gives 112, which file.ToCharOffset then converts
							// into the stored ByteOffset.
							int charOffset = fn.StartOffset + stmt.GetCodeRange().Range.StartCharOffset;
							int posBs = file.ToCharOffset(charOffset);
							trace.LogInfo(string.Format("Injecting function prototypes in {0} at byte offset {1} (global char offset {2}, line #{3})...", filename, posBs, charOffset, fn.Line + 1));
							return new InjectionPoint { FileName = filename, ByteOffset = posBs, PrototypeText = prototypeText };
						}
					}
				}

				foreach (var f in functions)
				{
					// Comment tokens are skipped so that leading comments do not count as an
					// item's start.
					var x = f.Value.FirstOrDefault(y => y.Kind != Tokenizer.TokenKind.Comment);

					switch (x.Kind)
					{
						case Tokenizer.TokenKind.None:
						case Tokenizer.TokenKind.Punctuator:
						case Tokenizer.TokenKind.Preprocessor:
							continue;
					}

					// Only the first item that starts with a real token is considered: if it is
					// not a function declaration, the search stops and null is returned.
					ParseTree.FunctionDeclaration fn;
					if ((fn = f.Key as ParseTree.FunctionDeclaration) == null)
						break;

					int gcharOffset = fn.StartOffset + x.CharOffset;
					int pos = file.ToCharOffset(gcharOffset);
					trace.LogInfo(string.Format("Injecting function prototypes at fallback location in {0} at byte offset {1} (global char offset {2}, line #{3})...", filename, pos, gcharOffset, fn.Line + 1));
					return new InjectionPoint { FileName = filename, ByteOffset = pos, PrototypeText = prototypeText };
				}

				trace.LogInfo("Could not locate any functions in " + filename);
				return null;
			}
		}
		catch (System.Exception ex)
		{
			trace.LogException(ex, "while trying to determine injection point for Arduino function prototypes");
			return null;
		}
	}
}
