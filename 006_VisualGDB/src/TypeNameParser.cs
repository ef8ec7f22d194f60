/*
 * Turns a C/C++ type name in text form into a ValueFormat that gives the kind of value and its
 * size. Parse tokenizes the text with an MiOutputLexer set up by TokenSets and passes the whole
 * token range to ParseTokens. ParseTokens tests the range in a fixed order: a top-level
 * parenthesised group, trailing array brackets, '&', '*', and finally built-in keyword
 * combinations. Sizes come from fields of the RegisterState passed in. Null input, a null token
 * array, an exception or an unrecognised name all yield UnknownType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

public class TypeNameParser {
	MiOutputLexer lexer = new MiOutputLexer(new TokenSets());

	public abstract class ValueFormat {
		protected ValueFormat() {
		}

		/// <summary>
		/// Holds the size and signedness shared by the character and integer formats.
		/// </summary>
		public class ScalarType : ValueFormat {
			public int Size;
			public bool IsSigned;
		}

		public class CharacterType : ScalarType {
			public override string ToString() {
				return string.Format("Character ({0}/{1})", Size, IsSigned);
			}
		}
		/// <summary>
		/// The integer format, produced for names ending in int, short, long or a fixed-width
		/// intN_t/uintN_t.
		/// </summary>
		public class EvaluationOptions : ScalarType {
			public override string ToString() {
				return string.Format("Integer ({0}/{1})", Size, IsSigned);
			}
		}
		/// <summary>
		/// Produced for pointer types, with Kind recording whether the pointee is char or wchar_t.
		/// </summary>
		public class ExpressionParseOptions : ValueFormat {
			public int Size;
			public CharKind Kind;

			public override string ToString() {
				return string.Format("Pointer ({0}/{1})", Size, (int)Kind);
			}
		}
		public class SimpleReferenceType : ValueFormat {
			public int Size;

			public override string ToString() {
				return string.Format("Reference ({0})", Size);
			}
		}
		/// <summary>
		/// Dimension comes from the token before ']' and ElementKind from the token before '['.
		/// </summary>
		public class ArrayType : ValueFormat {
			public int Dimension;
			public CharKind ElementKind;

			public override string ToString() {
				return string.Format("Reference ({0}/{1})", Dimension, (int)ElementKind);
			}
		}
		public class UnknownType : ValueFormat {
		}
		public class FloatType : ValueFormat {
			public int Size;

			public override string ToString() {
				return string.Format("FP ({0})", Size);
			}
		}

		public enum CharKind {
			Default = 0,
			Char,
			WChar
		}

		public class UserDefinedType : ValueFormat {
			public override string ToString() {
				return "UDT";
			}
		}
	}

	/// <summary>
	/// The two delimiter strings line up position by position: '&lt;' with '&gt;', '[' with ']',
	/// '{' with '}' and '(' with ')'.
	/// </summary>
	class TokenSets : MiOutputLexer.ILexerRules {
		public string AllowedNameChars {
			get {
				return "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_";
			}
		}

		public string OpenDelimiters {
			get {
				return "<[{(";
			}
		}

		public string CloseDelimiters {
			get {
				return ">]})";
			}
		}
	}

	public TypeNameParser() {
	}

	/// <summary>
	/// Matches whole names such as "uint16_t". Group 1 is int or uint and group 2 is the bit width,
	/// which is divided by 8 to get bytes, so uint16_t is unsigned with size 2.
	/// </summary>
	static readonly Regex FixedWidthIntPattern = new Regex(@"^(int|uint)([0-9]+)_t$");

	ValueFormat ParseTokens(MiOutputLexer.Token[] tokens, int start, int end, DebuggerSession.RegisterState state) {
		int index = MiOutputLexer.FindTopLevelMatch(tokens, start, end, t => t.IsPunctuationChar('('));

		// Only the tokens after the '(' found, up to the one before tokens[index].PairIndex, are parsed;
		// everything else is dropped.
		if (index != -1)
			return ParseTokens(tokens, index + 1, tokens[index].PairIndex - 1, state);

		ValueFormat.ArrayType array;

		// For "char [16]" the last token is ']' and the one before it is "16", so Dimension is 16.
		// The token before the matching '[' is "char", so ElementKind is Char. A non-numeric
		// dimension leaves Dimension at 0.
		if (tokens[end].IsPunctuationChar(']')) {
			array = new ValueFormat.ArrayType() { ElementKind = ValueFormat.CharKind.Default };

			if (end - 1 >= start)
				int.TryParse(tokens[end - 1].Text, out array.Dimension);

			index = tokens[end].PairIndex - 1;

			if (index >= start) {
				if (tokens[index].Text == "char")
					array.ElementKind = ValueFormat.CharKind.Char;
				else if (tokens[index].Text == "wchar_t")
					array.ElementKind = ValueFormat.CharKind.WChar;
			}

			return array;
		}

		// '&' is tested before '*', so "int *&" becomes a reference, not a pointer.
		index = MiOutputLexer.FindTopLevelMatch(tokens, start, end, t => t.Text.Contains("&"));

		if (index != -1)
			return new ValueFormat.SimpleReferenceType { Size = state.PointerSize };

		index = MiOutputLexer.FindTopLevelMatch(tokens, start, end, t => t.Text.Contains("*"));

		ValueFormat.CharKind kind;

		// Only the token directly before '*' sets the pointee kind. "const char *" gives Char, and
		// "int *" keeps Default.
		if (index != -1) {
			kind = ValueFormat.CharKind.Default;

			if (index > start) {
				if (tokens[index - 1].Text == "char") {
					kind = ValueFormat.CharKind.Char;
				} else if (tokens[index - 1].Text == "wchar_t") {
					kind = ValueFormat.CharKind.WChar;
				}
			}

			return new ValueFormat.ExpressionParseOptions { Size = state.PointerSize, Kind = kind };
		}


		List<string> ll = new List<string> ();
		string s = null;
		int longCount = 0;
		int shortCount = 0;
		
		// Any token whose Kind is not MiOutputLexer.TokenKind.e makes the whole name a UserDefinedType. The last token
		// picks the base type, and "short" and "long" are counted across all tokens.
		for (int j = start; j <= end; j++) {
			if (tokens[j].Kind != MiOutputLexer.TokenKind.e)
				return new ValueFormat.UserDefinedType ();
			ll.Add (tokens [j].Text);
			s = tokens [j].Text;

			if (s == "short")
				shortCount++;

			if (s == "long")
				longCount++;
		}
		
		// An empty token range has no last token and is unknown.
		if (s == null)
			return new ValueFormat.UnknownType ();

		// A name is signed unless "unsigned" appears anywhere in it, so "signed" itself is not
		// needed.
		bool sf = !ll.Contains ("unsigned");
		
		if (s == "char")
			return new ValueFormat.CharacterType { IsSigned = sf, Size = state.Hash };
		
		if (s == "wchar_t")
			return new ValueFormat.CharacterType { IsSigned = sf, Size = state.Bits };
		
		// Combined with "short", "int" gives the Flags size. Otherwise the count of "long" chooses
		// Offset, Generation or Attribute. "unsigned long long int", for example, gives the
		// Attribute size, unsigned. Combinations such as "short long int" fall through to
		// UnknownType.
		if (s == "int") {
			if (shortCount != 0) {
				if (longCount == 0)
					return new ValueFormat.EvaluationOptions { IsSigned = sf, Size = state.Flags } ;
			} else {
				if (longCount == 0)
					return new ValueFormat.EvaluationOptions { IsSigned = sf, Size = state.Offset } ;
				
				if (longCount == 1)
					return new ValueFormat.EvaluationOptions { IsSigned = sf, Size = state.Generation } ;

				if (longCount == 2)
					return new ValueFormat.EvaluationOptions { IsSigned = sf, Size = state.Attribute } ;
			}
		} else if (s == "short") {
			return new ValueFormat.EvaluationOptions { IsSigned = sf, Size = state.Flags } ;
		} else if (s == "long") {
			// Three or more "long" tokens fall through to UnknownType.
			if (longCount == 1)
				return new ValueFormat.EvaluationOptions { IsSigned = sf, Size = state.Generation } ;
			
			if (longCount == 2)
				return new ValueFormat.EvaluationOptions { IsSigned = sf, Size = state.Attribute } ;}
		else if (s == "float") {
			return new ValueFormat.FloatType { Size = state.Extent } ;
		} else if (s == "double") {
			// "long double" takes the Count size and plain "double" the Depth size.
			if (longCount != 0)
				return new ValueFormat.FloatType { Size = state.Count } ;
			
			return new ValueFormat.FloatType { Size = state.Depth } ;
		} else {
			Match mm = FixedWidthIntPattern.Match (s);
			
			if (mm.Success) {
				return new ValueFormat.EvaluationOptions { IsSigned = !mm.Groups[1].Value.StartsWith ("u"), Size = int.Parse (mm.Groups[2].Value) / 8 } ;
			}
		}

		// Names that match no rule, such as "bool", end up here.
		return new ValueFormat.UnknownType ();
	}
	
	/// <summary>
	/// Exceptions thrown while tokenizing or parsing are swallowed and reported as UnknownType.
	/// </summary>
	public ValueFormat Parse(string text, DebuggerSession.RegisterState state) {
		if (text == null)
			return new ValueFormat.UnknownType();

		bool t = false;

		try {
			var dm = lexer.Tokenize(text, ref t, false, true);

			if (dm == null)
				return new ValueFormat.UnknownType();

			return ParseTokens(dm, 0, dm.Length - 1, state);
		} catch (Exception exp) {
			return new ValueFormat.UnknownType();
		}
	}
}
