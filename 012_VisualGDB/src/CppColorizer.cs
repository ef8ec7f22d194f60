/*
 * Supplies per-character color attributes for editor lines. When the scanner is a TokenScanner
 * whose parser is a CppTokenizer, ColorizeLine tokenizes the line itself and fills the attribute
 * array from the returned spans. Otherwise it falls back to the base colorizer under a lock it
 * shares with GetColorInfo. CloseColorizer notifies the owner through the closed handler and
 * disposes the scanner.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

internal class CppColorizer : Colorizer
{
	internal IVsTextLines TextLines;
	private readonly ColorizerClosedHandler _closedHandler;
	private readonly TextSource _textSource;
	private readonly ColorizeContext _context;
	private DravidorLanguageService _languageService;
	private readonly bool _tokenizerFlag;
	private readonly object _lock = new object();

	public CppColorizer(DravidorLanguageService languageService, IVsTextLines buffer, IScanner scanner, ColorizerClosedHandler closedHandler, ColorizeContext context, bool tokenizerFlag = false)
		: base(languageService, buffer, scanner)
	{
		TextLines = buffer;
		_languageService = languageService;
		_tokenizerFlag = tokenizerFlag;
		_textSource = new TextSource(languageService, buffer);
		_closedHandler = closedHandler;
		_context = context;
	}

	/// <summary>
	/// Spans are written in order: cells before a span get 0, and the span's inclusive Start..End
	/// range gets its attribute. Example: a span 2..4 sets attrs[0..1] to 0 and attrs[2..4] to its
	/// attribute, leaving pos at 5.
	/// </summary>
	public override int ColorizeLine(int line, int length, IntPtr ptr, int state, uint[] attrs)
	{
		var scanner = Scanner as TokenScanner;
		if (scanner != null)
		{
			var tokenizer = scanner.Parser as CppTokenizer;
			if (tokenizer != null)
			{
				int pos = 0;
				try
				{
					string text = Marshal.PtrToStringUni(ptr, length);
					foreach (ColorSpan span in tokenizer.TokenizeWithState(_textSource, line, text, ref state, _context?.SourceFileExtension, _tokenizerFlag))
					{
						if (attrs != null)
						{
							while (pos < span.Start)
								attrs[pos++] = 0;
							uint attribute = span.Attribute;
							while (pos <= span.End)
								attrs[pos++] = attribute;
						}
					}
				}
				catch
				{
				}

				// An exception from tokenizing is swallowed. Cells from the last written position
				// up to the shorter of the line length and the array are then cleared, so stale
				// attributes do not remain.
				if (attrs != null)
				{
					for (; pos < Math.Min(length, attrs.Length); pos++)
						attrs[pos] = 0;
				}
				return state;
			}
		}

		lock (_lock)
		{
			return base.ColorizeLine(line, length, ptr, state, attrs);
		}
	}

	public override int GetColorInfo(string line, int length, int state)
	{
		lock (_lock)
		{
			return base.GetColorInfo(line, length, state);
		}
	}

	public override void CloseColorizer()
	{
		_closedHandler?.Invoke(this);
		(Scanner as TokenScanner)?.Dispose();
		TextLines = null;
		base.CloseColorizer();
	}

	public delegate void ColorizerClosedHandler(CppColorizer colorizer);
}
