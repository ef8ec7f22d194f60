/*
 * Feeds the editor's token requests from a lazily produced sequence of ScanResult values.
 * SetSource records the source and discards the current sequence and its enumerator. The next
 * ScanTokenAndProvideInfoAboutIt call asks scannerFactory.f_2 for a new sequence over the
 * TextLinesSource wrapper. After that, each call advances one result and copies it into tokenInfo
 * through SpanConverter2.e. Dispose performs the same cleanup as SetSource.
 */
using System;
using System.Collections.Generic;

using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;

using Microsoft.VisualStudio;
using GalleRio;
using Microsoft.VisualStudio.Designer.Interfaces;

	class TokenScanner : IScanner, IDisposable
	{
		public readonly TokenSourceFactory scannerFactory;
		readonly ScannerOptions options;

		//source for scanning
		internal readonly IVsTextLines textLines;

		protected string sourceName;
		protected int sourceOffset;

		IEnumerable<ScanResult> parsed;
		IEnumerator<ScanResult> scanner;

		TextLinesSource line;
		public TokenScanner(IVsTextLines srcLines, TokenSourceFactory parser, ScannerOptions options, ServiceProvider of)
		{
			this.options = options;
			line = new TextLinesSource(of, srcLines);
			this.textLines = srcLines;
			this.scannerFactory = parser;
		}
		public bool ScanTokenAndProvideInfoAboutIt(TokenInfo tokenInfo, ref int state)
		{
			if (tokenInfo == null)
				return false;

			var parsed = scanner;
			// A new sequence is requested whenever either the sequence or its enumerator has been
			// cleared, so state is passed to f_2 only on the first call after a reset.
			if (this.parsed == null || parsed == null)
			{
				if (scannerFactory == null)
					return false;
				this.parsed = scannerFactory.f_2(line, sourceName, ref state, options.g);
				if (this.parsed == null)
					return false;
				this.scanner = parsed = this.parsed.GetEnumerator();
			}

			// Once the sequence ends, later calls keep returning false on the same finished
			// enumerator until SetSource or Dispose clears it.
			if (scanner == null || !scanner.MoveNext())
				return false;

			SpanConverter2.e(scanner.Current, tokenInfo);
			return true;
		}
		public void SetSource(string source, int offset)
		{
			sourceName = source;
			sourceOffset = offset;

			if (scanner != null)
				scanner.Dispose();
			scanner = null;

			// The sequence is disposed only when it implements IDisposable, and is cleared either
			// way.
			if (parsed is IDisposable)
				(parsed as IDisposable).Dispose();
			parsed = null;
		}
		public void Dispose()
		{
			if (scanner != null)
				scanner.Dispose();
			scanner = null;

			if (parsed is IDisposable)
				(parsed as IDisposable).Dispose();
			parsed = null;
		}
	}
