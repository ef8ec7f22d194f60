/*
 * Adapts plain string functions to the expression evaluator's Value-based calling form.
 * FunctionInvoker wraps a StringTransformer and ArgumentInvoker wraps an ItemFilterHandler. Each
 * invoker unwraps the target and the arguments into strings, calls the wrapped delegate, and wraps
 * the result back into a Value. StringFunctions holds string-returning and bool-returning
 * functions that take the evaluator, scope, text and string arguments in the order the invokers
 * pass them.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using MeldeTia.Tools;
public static class ExpressionFunctions
{
    public class FunctionInvoker
    {
        StringTransformer transformer;
        public FunctionInvoker(StringTransformer transformer)
        {
            this.transformer = transformer;
        }
        /// <summary>
        /// Only a StringValue with non-null Text is accepted. Any other Value, including null,
        /// throws, and the message carries the value's string form.
        /// </summary>
        public static string ExtractString(Value value)
        {
            string text = (value as Value.StringValue)?.Text;
            if (text == null)
                throw new Exception(string.Format("{0} is not a string", value));
            return text;
        }
        public Value InvokeFunction(Evaluator evaluator, Scope2 scope, Value target, Value[] args)
        {
            // ExtractString checks the target and converts the arguments before the transformer
            // runs, so a non-string stops the call. A null result from the transformer becomes an
            // empty StringValue.
            return new Value.StringValue(transformer(evaluator, scope, ExtractString(target), args.ArraySelect(ExtractString))??"");
        }
    }
    public class ArgumentInvoker
    {
        ItemFilterHandler predicate;
        public ArgumentInvoker(ItemFilterHandler predicate)
        {
            this.predicate = predicate;
        }
        /// <summary>
        /// Same check as FunctionInvoker.ExtractString: a Value that is not a StringValue with
        /// non-null Text throws.
        /// </summary>
        public static string ExtractStringArg(Value value)
        {
            string text = (value as Value.StringValue)?.Text;
            if (text == null)
                throw new Exception(string.Format("{0} is not a string", value));
            return text;
        }
        public Value InvokeArgument(Evaluator evaluator, Scope2 scope, Value target, Value[] args)
        {
            // The predicate's bool becomes an IntegerValue, 1 for true and 0 for false.
            return new Value.IntegerValue(this.predicate(evaluator, scope, ExtractStringArg(target), args.ArraySelect(ExtractStringArg)) ? 1 : 0);
        }
    }
   public static class StringFunctions
    {
        public static string RemovePrefix(Evaluator evaluator, Scope2 scope, string text, string[] args)
        {
            // Strips args[0] only when the text begins with it, so "libfoo" with "lib" gives
            // "foo". Otherwise the text comes back unchanged.
            if (args.Length != 1)
                throw new Exception("Expected 1 argument");
            if (text.StartsWith(args[0]))
                return text.Substring(args[0].Length);
            return text;
        }
        public static string PrependText(Evaluator evaluator, Scope2 scope, string text, string[] args)
        {
            if (args.Length != 1)
                throw new Exception("Expected 1 argument");
            return args[0] + text;
        }
        public static string ToUpperCase(Evaluator evaluator, Scope2 scope, string text, string[] args)
        {
            // Any arguments are ignored, and the casing follows the current culture.
            return text.ToUpper();
        }
        public static string ToLowerCase(Evaluator evaluator, Scope2 scope, string text, string[] args)
        {
            return text.ToLower();
        }
        public static string CapitalizeFirst(Evaluator evaluator, Scope2 scope, string text, string[] args)
        {
            // Null or empty text is returned as is. Otherwise only the first character changes, so
            // "hello" becomes "Hello".
            if (!string.IsNullOrEmpty(text))
                text = char.ToUpper(text[0]) + text.Substring(1);
            return text;
        }
        public static string DecapitalizeFirst(Evaluator evaluator, Scope2 scope, string text, string[] args)
        {
            if (!string.IsNullOrEmpty(text))
                text = char.ToLower(text[0]) + text.Substring(1);
            return text;
        }
        public static string TrimChars(Evaluator evaluator, Scope2 scope, string text, string[] args)
        {
            // With no argument, or a null one, whitespace is trimmed. Otherwise every character of
            // args[0] counts as a trim character, so "xxabyx" with "xy" gives "ab".
            if (args.Length == 0 || args[0] == null)
                return text.Trim();
            return text.Trim(args[0].ToArray());
        }
        public static string TrimStartChars(Evaluator evaluator, Scope2 scope, string text, string[] args)
        {
            // Same argument rule as TrimChars, applied to the start of the text only.
            if (args.Length == 0 || args[0] == null)
                return text.TrimStart();
            return text.TrimStart(args[0].ToArray());
        }
        public static string TrimEndChars(Evaluator evaluator, Scope2 scope, string text, string[] args)
        {
            // Same argument rule as TrimChars, applied to the end of the text only.
            if (args.Length == 0 || args[0] == null)
                return text.TrimEnd();
            return text.TrimEnd(args[0].ToArray());
        }
        public static bool ContainsText(Evaluator evaluator, Scope2 scope, string text, string[] args)
        {
            if (args.Length != 1)
                throw new Exception("Expected 1 argument");
            return text.Contains(args[0]);
        }
        public static bool StartsWithText(Evaluator evaluator, Scope2 scope, string text, string[] args)
        {
            if (args.Length != 1)
                throw new Exception("Expected 1 argument");
            return text.StartsWith(args[0]);
        }
        public static bool EndsWithText(Evaluator evaluator, Scope2 scope, string text, string[] args)
        {
            if (args.Length != 1)
                throw new Exception("Expected 1 argument");
            return text.EndsWith(args[0]);
        }
        public static bool MatchesPattern(Evaluator evaluator, Scope2 scope, string text, string[] args)
        {
            if (args.Length != 1)
                throw new Exception("Expected 1 argument");
            // A new Regex is built on every call, and IsMatch is unanchored, so pattern "b"
            // matches "abc". An invalid pattern throws from the Regex constructor.
            return new Regex(args[0]).IsMatch(text);
        }
    }
}
