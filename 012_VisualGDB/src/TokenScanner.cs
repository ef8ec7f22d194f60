/*
 * Implements IScanner by tokenizing the text given to SetSource once and returning the resulting
 * ColorSpan tokens one at a time. SetSource drops any cached sequence and enumerator, so the next
 * scan call runs the tokenizer afresh with the current state and file extension. Later calls only
 * advance the cached enumerator until it is exhausted. Dispose releases that same cached
 * enumerator and sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

internal class TokenScanner : IScanner, IDisposable
{
    private readonly ColorizeContext colorizeContext;

    internal readonly IVsTextLines TextLines;

    protected string Source;

    protected int Position;

    public readonly ITokenizer Parser;

    private IEnumerable<ColorSpan> tokens;

    private IEnumerator<ColorSpan> tokenEnumerator;

    private TextSource textSource;

    public TokenScanner(IVsTextLines textLines, ITokenizer parser, ColorizeContext context, DravidorLanguageService languageService)
    {
        this.colorizeContext = context;
        this.textSource = new TextSource(languageService, textLines);
        this.TextLines = textLines;
        this.Parser = parser;
    }

    public bool ScanTokenAndProvideInfoAboutIt(TokenInfo tokenInfo, ref int state)
    {
        IEnumerator<ColorSpan> enumerator = this.tokenEnumerator;
        if (tokenInfo == null)
        {
            return false;
        }
        // Tokenizing happens only on the first call after SetSource, so state is passed to the
        // tokenizer only then.
        if (this.tokens == null || enumerator == null)
        {
            if (this.Parser == null)
            {
                return false;
            }
            // Select is deferred, so each span is cast only when the enumerator reaches it. A null
            // result from Tokenize ends the scan.
            this.tokens = this.Parser.Tokenize(this.textSource, this.Source, ref state, this.colorizeContext.SourceFileExtension)?.Select(t => (ColorSpan)t);
            if (this.tokens == null)
            {
                return false;
            }
            this.tokenEnumerator = enumerator = this.tokens.GetEnumerator();
        }
        // Once MoveNext fails, false signals that no tokens remain. The spent enumerator stays
        // cached until SetSource clears it.
        if (this.tokenEnumerator == null || !this.tokenEnumerator.MoveNext())
        {
            return false;
        }
        TokenConverters.CopyToTokenInfo(this.tokenEnumerator.Current, tokenInfo);
        return true;
    }

    public void SetSource(string source, int offset)
    {
        this.Source = source;
        this.Position = offset;
        // Both the enumerator and the sequence are cleared so that tokens from the previous text
        // are never returned.
        if (this.tokenEnumerator != null)
        {
            this.tokenEnumerator.Dispose();
        }
        this.tokenEnumerator = null;
        if (this.tokens is IDisposable)
        {
            (this.tokens as IDisposable).Dispose();
        }
        this.tokens = null;
    }

    public void Dispose()
    {
        if (this.tokenEnumerator != null)
        {
            this.tokenEnumerator.Dispose();
        }
        this.tokenEnumerator = null;
        if (this.tokens is IDisposable)
        {
            (this.tokens as IDisposable).Dispose();
        }
        this.tokens = null;
    }
}
