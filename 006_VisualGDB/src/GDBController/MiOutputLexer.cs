using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Splits a line of debugger machine-interface output (e.g. done,a="1",b={c=["x","y"]}) into
/// tokens: names, quoted constants and single punctuation characters. Open and close delimiters
/// are paired, so a parser can jump from an opening token straight past its group.
/// </summary>
public class MiOutputLexer {
    private readonly MiOutputLexer.ILexerRules rules;

    public MiOutputLexer(MiOutputLexer.ILexerRules rules) {
        this.rules = rules;
    }

    /// <summary>
    /// The characters that make up names and which characters open and close groups.
    /// </summary>
    public interface ILexerRules {
        string AllowedNameChars { get; }
        string OpenDelimiters { get; }
        string CloseDelimiters { get; }
    }

    public enum TokenKind {
        /// <summary>A single punctuation or delimiter character such as = , { ].</summary>
        a,
        /// <summary>A run of name characters.</summary>
        e,
        /// <summary>A double-quoted constant.</summary>
        g,
        /// <summary>A single-quoted constant.</summary>
        h,
    }

    public delegate bool TokenMatcher(MiOutputLexer.Token token);

    public class Token {
        public MiOutputLexer.TokenKind Kind;
        /// <summary>The name, the punctuation character, or the constant without its quotes.</summary>
        public string Text;
        /// <summary>For a paired delimiter, the index of its partner; otherwise -1.</summary>
        public int PairIndex = -1;

        public bool IsPunctuation(string text) {
            return this.Kind == MiOutputLexer.TokenKind.a && this.Text == text;
        }

        public bool IsPunctuationChar(char c) {
            return this.Kind == MiOutputLexer.TokenKind.a && this.Text.Length == 1 && this.Text[0] == c;
        }

        public override string ToString() {
            return this.Text;
        }
    }

    /// <summary>
    /// Tokenizes text. An unterminated constant or a close delimiter that does not match the
    /// innermost open one sets hasErrors; unless tolerant, the lexer then gives up and returns null.
    /// Open delimiters left without a partner keep PairIndex = -1. Unless keepEscapes, C escapes in constants
    /// (\n, \", \\, \NNN octal...) are decoded; with it the constant keeps them as written.
    /// </summary>
    public MiOutputLexer.Token[] Tokenize(string text, ref bool hasErrors, bool keepEscapes, bool tolerant) {
        List<MiOutputLexer.Token> tokens = new List<MiOutputLexer.Token>();
        Stack<int> open = new Stack<int>();
        int pos = 0;
        while (pos < text.Length) {
            char ch = text[pos];
            if (char.IsWhiteSpace(ch)) {
                pos++;
            } else if (this.rules.AllowedNameChars.IndexOf(ch) != -1) {
                int start = pos;
                while (pos < text.Length && this.rules.AllowedNameChars.IndexOf(text[pos]) != -1)
                    pos++;
                tokens.Add(new MiOutputLexer.Token() { Kind = MiOutputLexer.TokenKind.e, Text = text.Substring(start, pos - start) });
            } else if (ch == '"' || ch == '\'') {
                bool terminated;
                string value = MiOutputLexer.ReadConstant(text, ref pos, !keepEscapes, out terminated);
                if (!terminated) {
                    hasErrors = true;
                    if (!tolerant)
                        return null;
                }
                tokens.Add(new MiOutputLexer.Token() { Kind = ch == '"' ? MiOutputLexer.TokenKind.g : MiOutputLexer.TokenKind.h, Text = value });
            } else {
                MiOutputLexer.Token token = new MiOutputLexer.Token() { Kind = MiOutputLexer.TokenKind.a, Text = ch.ToString() };
                int closeKind = this.rules.CloseDelimiters.IndexOf(ch);
                if (this.rules.OpenDelimiters.IndexOf(ch) != -1) {
                    open.Push(tokens.Count);
                } else if (closeKind != -1) {
                    if (open.Count > 0 && this.rules.OpenDelimiters.IndexOf(tokens[open.Peek()].Text[0]) == closeKind) {
                        int partner = open.Pop();
                        tokens[partner].PairIndex = tokens.Count;
                        token.PairIndex = partner;
                    } else {
                        hasErrors = true;
                        if (!tolerant)
                            return null;
                    }
                }
                tokens.Add(token);
                pos++;
            }
        }
        return tokens.ToArray();
    }

    // pos is at the opening quote and is left after the closing one (or at the end of text).
    private static string ReadConstant(string text, ref int pos, bool unescape, out bool terminated) {
        char quote = text[pos++];
        StringBuilder value = new StringBuilder();
        terminated = false;
        while (pos < text.Length) {
            char ch = text[pos++];
            if (ch == quote) {
                terminated = true;
                break;
            }
            if (ch != '\\' || pos >= text.Length) {
                value.Append(ch);
                continue;
            }
            char esc = text[pos++];
            if (!unescape) {
                value.Append('\\').Append(esc);
                continue;
            }
            switch (esc) {
                case 'n': value.Append('\n'); break;
                case 't': value.Append('\t'); break;
                case 'r': value.Append('\r'); break;
                case 'a': value.Append('\a'); break;
                case 'b': value.Append('\b'); break;
                case 'f': value.Append('\f'); break;
                case 'v': value.Append('\v'); break;
                case 'e': value.Append('\x1b'); break;
                default:
                    if (esc >= '0' && esc <= '7') {
                        int code = esc - '0';
                        for (int i = 0; i < 2 && pos < text.Length && text[pos] >= '0' && text[pos] <= '7'; i++)
                            code = code * 8 + (text[pos++] - '0');
                        value.Append((char)code);
                    } else {
                        value.Append(esc);
                    }
                    break;
            }
        }
        return value.ToString();
    }

    /// <summary>
    /// Index of the first token from first to last that is the punctuation text, not counting
    /// tokens inside paired groups; -1 when there is none.
    /// </summary>
    public static int FindTopLevel(MiOutputLexer.Token[] tokens, int first, int last, string text) {
        return MiOutputLexer.FindTopLevelMatch(tokens, first, last, t => t.IsPunctuation(text));
    }

    /// <summary>
    /// Like FindTopLevel, with a predicate instead of fixed text.
    /// </summary>
    public static int FindTopLevelMatch(MiOutputLexer.Token[] tokens, int first, int last, MiOutputLexer.TokenMatcher matcher) {
        for (int i = first; i <= last && i < tokens.Length; i++) {
            if (matcher(tokens[i]))
                return i;
            if (tokens[i].PairIndex > i)
                i = tokens[i].PairIndex;
        }
        return -1;
    }
}
