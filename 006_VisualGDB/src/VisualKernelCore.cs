/*
 * Interprets a parsed template language. A chain of Scope2 objects holds variables and
 * control-flow state. Statements and fragments run against that chain and write their output
 * through an Evaluator. Runtime values supply operators, fields, printing and debug dumps. Blocks
 * and loops each open a child scope. return, break, continue and error statements call Unwind,
 * which marks scopes as Exited, and each enclosing block or loop checks Exited after every child
 * statement. Variable paths resolve their first name through the scope chain and every later name
 * through IFieldProvider.GetField.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MeldeTia.Tools;

/// <summary>
/// Forms a linked chain of variable scopes from the innermost scope up to a Root. It also carries
/// an exit flag and a return value for unwinding control flow.
/// </summary>
public class Scope2
{
	/// <summary>
	/// Null only for the Root scope. Lookup, AddKeysTo and Unwind recurse through it until they
	/// reach the Root.
	/// </summary>
	private readonly Scope2 _parent;
	public readonly ScopeKind Kind;

	/// <summary>
	/// Lists names innermost scope first. A name that is shadowed in an inner scope appears once
	/// per scope that defines it, so the result can contain duplicates.
	/// </summary>
	public string[] VariableNames
	{
		get
		{
			var r = new List<string>();
			AddKeysTo(r);
			return r.ToArray();
		}
	}

	void AddKeysTo(List<string> r)
	{
		r.AddRange(_values.Keys);
		_parent?.AddKeysTo(r);
	}

	/// <summary>
	/// The public constructor always makes a Root with no parent. Nested scopes can only be created
	/// through EnterScope.
	/// </summary>
	public Scope2() : this(ScopeKind.Root, null)
	{
	}

	/// <summary>
	/// Set only by Unwind. StatementBlock and ForEachStatement read it after each child statement
	/// to decide whether to stop.
	/// </summary>
	private bool _hasReturned;
	public bool Exited {
		get { return _hasReturned; }
		private set { _hasReturned = value; }
	}

	private Value _returnValue;
	public Value ReturnValue {
		get { return _returnValue; }
		private set { _returnValue = value; }
	}

	/// <summary>
	/// Walks outward and marks every scope whose kind is greater than targetKind. It marks the
	/// first scope of equal kind only when includeTarget is set, and stops at the first scope whose
	/// kind is less than or equal to the target. Trace of continue from a Block inside a Loop: the
	/// Block (2 &gt; 1) is marked, the Loop (1 == 1, include false) is left unmarked and returned,
	/// so the loop moves on to its next item. break passes true, so the Loop is also marked.
	/// Returning to Root with true marks the entire chain.
	/// </summary>
	public Scope2 Unwind(ScopeKind targetKind, bool includeTarget, Value returnValue)
	{
		// Relies on the enum's numeric order, Root < Loop < Block. Renumbering ScopeKind changes
		// which scopes get unwound.
		if (Kind > targetKind || (Kind == targetKind && includeTarget))
		{
			Exited = true;
			ReturnValue = returnValue;
		}

		if (Kind > targetKind)
			return _parent?.Unwind(targetKind, includeTarget, returnValue);

		return this;
	}

	private Dictionary<string, Value> _values = new Dictionary<string, Value>();

	private Scope2(ScopeKind kind, Scope2 parent)
	{
		Kind = kind;
		_parent = parent;
	}

	public Scope2 EnterScope(ScopeKind kind)
	{
		return new Scope2(kind, this);
	}

	/// <summary>
	/// Write-only and always stores in this scope's own dictionary. Assigning inside a block
	/// therefore creates a local that shadows any outer variable rather than updating it, and the
	/// local is gone once the block's scope is dropped.
	/// </summary>
	public Value this[string name]
	{
		set { _values[name] = value; }
	}

	/// <summary>
	/// Innermost binding wins. Returns null when no scope in the chain defines the name.
	/// </summary>
	public Value Lookup(string name)
	{
		Value r;
		if (_values.TryGetValue(name, out r))
			return r;
		return _parent?.Lookup(name);
	}

	public enum ScopeKind
	{
		Root = 0,
		Loop = 1,
		Block = 2
	}
}

/// <summary>
/// A named template with typed parameters, a statement body and optional attached functions. Kind
/// is compared against the strings "generator" and "function".
/// </summary>
public class TemplateDefinition
{
	public readonly string Name;
	public readonly SourceSpan Location;
	public readonly Parameter[] Parameters;
	public readonly Statement[] Body;
	public Attribute2[] Functions;
	public readonly string Kind;

	public static bool IsGeneratorOrFunction(string type)
	{
		return type == "generator" || type == "function";
	}

	public TemplateDefinition(string kind, SourceSpan loc, string name, Parameter[] parameters, Statement[] body, Attribute2[] functions)
	{
		Kind = kind;
		Location = loc;
		Name = name;
		Parameters = parameters;
		Body = body;
		Functions = functions;
	}

	/// <summary>
	/// Returns null when Functions is null or no entry has the name. If names repeat, the first
	/// match wins.
	/// </summary>
	public Attribute2 FindFunction(string name)
	{
		return Functions?.FirstOrDefault(f => f.Name == name);
	}

	public struct Parameter
	{
		public string TypeName;
		public string Name;
		public SourceSpan Location;
		public Expression DefaultValue;

		public override string ToString()
		{
			return TypeName + " " + Name;
		}
	}

	public abstract class Fragment2
	{
		public SourceSpan Location;
		public abstract void Render(Evaluator evaluator, Scope2 scope);

		/// <summary>
		/// A fixed string.
		/// </summary>
		public class TextFragment : Fragment2
		{
			/// <summary>
			/// Sliced out of the whole source text using the span's absolute offsets, with
			/// EndOffset exclusive. For example, StartOffset 4 and EndOffset 9 copy five
			/// characters, so txt must be the full text the span was measured in.
			/// </summary>
			public string Text;

			public TextFragment(SourceSpan loc, string txt)
			{
				Location = loc;
				Text = txt.Substring(loc.StartOffset, loc.EndOffset - loc.StartOffset);
			}

			public override string ToString()
			{
				return Text;
			}

			public override void Render(Evaluator evaluator, Scope2 scope)
			{
				evaluator.AppendText(Text);
			}
		}

		public class PathSegment2
		{
			public string Name;
			public SourceSpan Location;
			/// <summary>
			/// When set, rendering the path calls ThrowEvaluationError at this segment instead of
			/// resolving it.
			/// </summary>
			public bool IsDefinition;

			private PathSegment2(SourceSpan loc, string name)
			{
				Location = loc;
				Name = name;
			}

			public static PathSegment2 FromSource(SourceSpan loc, string txt)
			{
				return new PathSegment2(loc, txt.Substring(loc.StartOffset, loc.EndOffset - loc.StartOffset));
			}

			public static PathSegment2 FromName(SourceSpan loc, string name)
			{
				return new PathSegment2(loc, name);
			}

			public override string ToString()
			{
				return Name;
			}
		}

		public class VariablePath : Fragment2
		{
			public readonly PathSegment2[] Segments;

			/// <summary>
			/// Requires at least one segment. Location is copied from the first segment and widened
			/// to the last one's end, so segments spanning 10..11 and 14..15 give a path span of
			/// 10..15.
			/// </summary>
			public VariablePath(PathSegment2[] segments)
			{
				Location = segments[0].Location;
				Segments = segments;
				Location.EndOffset = segments[segments.Length - 1].Location.EndOffset;
			}

			public override string ToString()
			{
				return string.Join(".", Segments.Select(s => s.ToString()).ToArray());
			}

			/// <summary>
			/// Evaluates qualified expression, and emits its value.
			/// </summary>
			public override void Render(Evaluator evaluator, Scope2 scope)
			{
				// The first segment is looked up in the scope chain, and each later segment is
				// read as a field of the previous value. A value that is not an IFieldProvider
				// yields null and is reported as a missing field. Any failure reports the error
				// and emits nothing.
				Value scopedObj = null;
				foreach (var segment in Segments.EnsureNotNull())
				{
					if (segment.IsDefinition)
						evaluator.ThrowEvaluationError(segment.Location, scope, scopedObj);

					if (scopedObj == null)
					{
						scopedObj = scope.Lookup(segment.Name);
						if (scopedObj != null)
							continue;

						evaluator.ReportError(segment.Location, "No '" + segment.Name + "' in current context");
						return;
					}

					var prevScopedObj = scopedObj;
					scopedObj = (scopedObj as Value.IFieldProvider)?.GetField(segment.Name);

					if (scopedObj == null)
					{
						evaluator.ReportError(segment.Location, string.Format("'{0}' does not have a field '{1}'", prevScopedObj, segment.Name));
						return;
					}
				}

				// Printing uses the last segment's location for errors. Values that do not
				// override Print report that they cannot be printed.
				if (scopedObj != null)
					scopedObj.Print(evaluator, Segments[Segments.Length - 1].Location);
			}
		}
	}

	public abstract class Statement
	{
		public abstract void Execute(Evaluator evaluator, Scope2 scope);

		public class EmitStatement : Statement
		{
			/// <summary>
			/// When false, a line break follows the rendered fragments. Inline emits continue the
			/// current line.
			/// </summary>
			public bool IsInline;
			public Fragment2[] Fragments;

			public override void Execute(Evaluator evaluator, Scope2 scope)
			{
				foreach (var fragment in Fragments.EnsureNotNull())
					fragment.Render(evaluator, scope);

				if (!IsInline)
					evaluator.WriteLine();
			}
		}

		public class StatementBlock : Statement
		{
			public SourceSpan Location;
			public Statement[] Statements;

			/// <summary>
			/// Opens a fresh Block scope on every execution, so assignments made inside are not
			/// visible after the block ends. Execution stops right after any statement that
			/// unwinds, since every unwind marks Block scopes.
			/// </summary>
			public override void Execute(Evaluator evaluator, Scope2 scope)
			{
				var nc = scope.EnterScope(Scope2.ScopeKind.Block);
				foreach (var statement in Statements.EnsureNotNull())
				{
					statement.Execute(evaluator, nc);
					if (nc.Exited)
						return;
				}
			}
		}

		/// <summary>
		/// A 'Foreach' statement
		/// </summary>
		public class ForEachStatement : Statement
		{
			public string VariableName;
			public Expression Source;
			public Statement Body;

			/// <summary>
			/// The Loop scope is created before the source is evaluated, but the source itself is
			/// evaluated in the outer scope. A null source ends the statement silently, and a
			/// non-array source is reported.
			/// </summary>
			public override void Execute(Evaluator evaluator, Scope2 scope)
			{
				var nc = scope.EnterScope(Scope2.ScopeKind.Loop);
				Value cont = Source.Evaluate(evaluator, scope);
				if (cont == null)
					return;

				var a2 = cont as Value.ArrayValue;
				if (a2 != null)
				{
					foreach (var element in a2.Items)
					{
						// The same Loop scope is reused across iterations, so the loop variable is
						// overwritten each time. continue leaves this scope unmarked and lets the
						// next item run, while break or return marks it and ends the loop.
						nc[VariableName] = element;
						Body.Execute(evaluator, nc);
						if (nc.Exited)
							break;
					}
					return;
				}

				evaluator.ReportError(Source.Location, "expected an array, got " + cont?.ToString());
			}
		}

		/// <summary>
		/// An 'If' statement.
		/// </summary>
		public class IfStatement : Statement
		{
			public Expression Condition;
			public Statement ThenBranch;
			public Statement ElseBranch;
			public SourceSpan Location;

			/// <summary>
			/// Checks condition, and executes either 'then' or 'else' clause
			/// </summary>
			public override void Execute(Evaluator evaluator, Scope2 scope)
			{
				// Both the condition and the chosen branch run in the current scope without
				// opening a new one. With no else branch and a false condition, nothing happens.
				if (evaluator.IsTruthy(Condition.Evaluate(evaluator, scope), Location))
				{
					ThenBranch.Execute(evaluator, scope);
					return;
				}

				ElseBranch?.Execute(evaluator, scope);
			}
		}

		public class ReturnStatement : Statement
		{
			public Expression Value;

			public override void Execute(Evaluator evaluator, Scope2 scope)
			{
				// With no expression the return value is null. Unwinding to Root with
				// includeTarget set marks every scope up to and including the Root, so all
				// enclosing blocks and loops stop.
				scope.Unwind(Scope2.ScopeKind.Root, true, Value?.Evaluate(evaluator, scope));
			}
		}

		public class ErrorStatement : Statement
		{
			public SourceSpan Location;
			public string Message;

			public override void Execute(Evaluator evaluator, Scope2 scope)
			{
				evaluator.ReportError(Location, Message);
				// After reporting, the whole template run is stopped in the same way as a return
				// with no value.
				scope.Unwind(Scope2.ScopeKind.Root, true, null);
			}
		}

		public class AssignStatement : Statement
		{
			public SourceSpan Location;
			public string VariableName;
			public Expression Value;

			public override void Execute(Evaluator evaluator, Scope2 scope)
			{
				// A null result skips the store, leaving any existing binding of the name
				// unchanged.
				var value = Value.Evaluate(evaluator, scope);
				if (value != null)
					scope[VariableName] = value;
			}
		}

		public class JumpStatement : Statement
		{
			public SourceSpan Location;
			public string Keyword;

			public override void Execute(Evaluator evaluator, Scope2 scope)
			{
				// Only "continue" and "break" unwind. Any other keyword is reported and execution
				// carries on.
				if (Keyword == "continue")
				{
					scope.Unwind(Scope2.ScopeKind.Loop, false, null);
					return;
				}

				if (Keyword == "break")
				{
					scope.Unwind(Scope2.ScopeKind.Loop, true, null);
					return;
				}

				evaluator.ReportError(Location, "Unknown statement: " + Keyword);
			}
		}

		/// <summary>
		/// Executes (without necessary emitting value of) expression.
		/// </summary>
		public class ExpressionStatement : Statement
		{
			/// <summary>
			/// The result is discarded, so this is used only for the expression's side effects.
			/// </summary>
			public Expression Expression;

			public override void Execute(Evaluator evaluator, Scope2 scope)
			{
				Expression.Evaluate(evaluator, scope);
			}
		}
	}
}

/// <summary>
/// Offsets index into the full source text, with EndOffset exclusive as used by TextFragment.
/// </summary>
public struct SourceSpan
{
	public string FileName;
	/// <summary>
	/// 0-based
	/// </summary>
	public int Line;
	/// <summary>
	/// 0-based
	/// </summary>
	public int StartOffset;
	/// <summary>
	/// 0-based
	/// </summary>
	public int EndOffset;
	public SourceSpan(string file, int line, int startOffset, int endOffset)
	{
		FileName = file;
		Line = line;
		StartOffset = startOffset;
		EndOffset = endOffset;
	}

	public override string ToString()
	{
		return string.Format("{0}:{1}", FileName, Line + 1);
	}
}

public abstract partial class Value
{
	/// <summary>
	/// Writes the value under the given name as a debug dump. Container values recurse into their
	/// children with an indented writer.
	/// </summary>
	public abstract void WriteTo(string name, TextCopyWriter writer);

	/// <summary>
	/// Script booleans are integers: true becomes 1 and false becomes 0.
	/// </summary>
	private static Value Convert(bool a)
	{
		return new IntegerValue(a ? 1 : 0);
	}

	/// <summary>
	/// Fallback for unsupported operators. It reports an error and returns null, and a null other
	/// means the operator was applied as unary.
	/// </summary>
	public virtual Value ApplyOperator(string op, SourceSpan location, Evaluator evaluator, Scope2 scope, Value other)
	{
		if (other != null)
			evaluator.ReportError(location, string.Format("{0} does not support the '{1}' operator with '{2}'", this, op, other));
		else
			evaluator.ReportError(location, string.Format("{0} does not support the '{1}' operator", this, op));
		return null;
	}

	/// <summary>
	/// By default a value matches any type name. Subclasses narrow this.
	/// </summary>
	public virtual bool IsType(string type)
	{
		return true;
	}

	public virtual void Print(Evaluator evaluator, SourceSpan location)
	{
		evaluator.ReportError(location, string.Format("'{0}' cannot be printed directly. Please use a generator function.", this));
	}

	public abstract class ObjectValue : Value, IFieldProvider
	{
		private readonly Dictionary<string, Value> _fields = new Dictionary<string, Value>();

		protected ObjectValue()
		{
		}

		/// <summary>
		/// Copies the field entries, so both objects refer to the same field values. A later
		/// SetField on one object does not change the other.
		/// </summary>
		protected ObjectValue(ObjectValue other)
		{
			foreach (var entry in other._fields)
				_fields[entry.Key] = entry.Value;
		}

		public Value GetField(string name)
		{
			Value r;
			_fields.TryGetValue(name, out r);
			return r;
		}

		protected void SetField(string name, Value value)
		{
			_fields[name] = value;
		}

		public IEnumerable<KeyValuePair<string, Value>> Fields
		{
			get { return _fields; }
		}
	}

	/// <summary>
	/// Field values are built by Initialize on the first GetField or Fields access.
	/// Interlocked.Exchange flips the flag so Initialize is started at most once.
	/// </summary>
	public abstract class LazyObjectValue : Value, IFieldProvider
	{
		private int _initialized;
		private readonly Dictionary<string, Value> _fields = new Dictionary<string, Value>();

		public Value GetField(string name)
		{
			if (Interlocked.Exchange(ref _initialized, 1) == 0)
				Initialize();

			Value r;
			_fields.TryGetValue(name, out r);
			return r;
		}

		protected virtual void Initialize()
		{
		}

		protected void SetField(string name, Value value)
		{
			_fields[name] = value;
		}

		public IEnumerable<KeyValuePair<string, Value>> Fields
		{
			get
			{
				if (Interlocked.Exchange(ref _initialized, 1) == 0)
					Initialize();
				return _fields;
			}
		}
	}

	public class TemplateValue : Value
	{
		public TemplateDefinition Template;

		public override void WriteTo(string name, TextCopyWriter writer)
		{
			writer.WriteLine(name + " = " + Template.Name);
		}

		public override string ToString()
		{
			return Template.Name;
		}
	}

	public class CallableValue : Value
	{
		/// <summary>
		/// Stored together with Target. StringValue passes itself as the target of every function
		/// it exposes.
		/// </summary>
		public readonly ConvertHandler Callable;
		public readonly Value Target;

		public CallableValue(ConvertHandler callable, Value target)
		{
			Callable = callable;
			Target = target;
		}

		public override void WriteTo(string name, TextCopyWriter writer)
		{
			writer.WriteLine(string.Format("{0} = {1}", name, Callable));
		}
	}

	/// <summary>
	/// Object whose type test checks membership in MemberNames. Its fields are set through the
	/// write-only indexer.
	/// </summary>
	public class CompositeValue : ObjectValue, IFieldSink
	{
		public string Name;
		public string[] MemberNames;

		public CompositeValue(string name, params string[] memberNames)
		{
			Name = name;
			MemberNames = memberNames;
		}

		/// <summary>
		/// Shares the MemberNames array and copies the field entries, so fields added to the copy
		/// leave the original unchanged.
		/// </summary>
		public CompositeValue(CompositeValue other) : base(other)
		{
			Name = other.Name;
			MemberNames = other.MemberNames;
		}

		public Value this[string name]
		{
			set { SetField(name, value); }
		}

		public override bool IsType(string type)
		{
			return MemberNames.Contains(type);
		}

		public override string ToString()
		{
			return Name;
		}

		public override void WriteTo(string name, TextCopyWriter writer)
		{
			writer.WriteLine(name + " = Composite(" + string.Join(", ", MemberNames) + ")");
			using (writer.Indent())
			{
				foreach (var entry in Fields)
					entry.Value.WriteTo(entry.Key, writer);
			}
		}
	}

	public class StringValue : LazyObjectValue, ScriptFunctionValue
	{
		public string Text;

		public StringValue(string text)
		{
			Text = text;
		}

		/// <summary>
		/// Runs lazily on first field access. It exposes each string transform and string test as a
		/// callable field bound to this string.
		/// </summary>
		protected override void Initialize()
		{
			base.Initialize();
			AddTransformer("StripPrefix", new StringTransformer(ExpressionFunctions.StringFunctions.RemovePrefix));
			AddTransformer("AddPrefix", new StringTransformer(ExpressionFunctions.StringFunctions.PrependText));
			AddTransformer("UppercaseFirst", new StringTransformer(ExpressionFunctions.StringFunctions.CapitalizeFirst));
			AddTransformer("UppercaseAll", new StringTransformer(ExpressionFunctions.StringFunctions.ToUpperCase));
			AddTransformer("LowercaseFirst", new StringTransformer(ExpressionFunctions.StringFunctions.DecapitalizeFirst));
			AddTransformer("LowercaseAll", new StringTransformer(ExpressionFunctions.StringFunctions.ToLowerCase));
			AddTransformer("Trim", new StringTransformer(ExpressionFunctions.StringFunctions.TrimChars));
			AddTransformer("TrimStart", new StringTransformer(ExpressionFunctions.StringFunctions.TrimStartChars));
			AddTransformer("TrimEnd", new StringTransformer(ExpressionFunctions.StringFunctions.TrimEndChars));
			AddPredicate("Contains", new ItemFilterHandler(ExpressionFunctions.StringFunctions.ContainsText));
			AddPredicate("StartsWith", new ItemFilterHandler(ExpressionFunctions.StringFunctions.StartsWithText));
			AddPredicate("EndsWith", new ItemFilterHandler(ExpressionFunctions.StringFunctions.EndsWithText));
			AddPredicate("MatchesRegex", new ItemFilterHandler(ExpressionFunctions.StringFunctions.MatchesPattern));
		}

		private void AddTransformer(string name, StringTransformer transformer)
		{
			SetField(name, new CallableValue(new ConvertHandler(new ExpressionFunctions.FunctionInvoker(transformer).InvokeFunction), this));
		}

		private void AddPredicate(string name, ItemFilterHandler predicate)
		{
			SetField(name, new CallableValue(new ConvertHandler(new ExpressionFunctions.ArgumentInvoker(predicate).InvokeArgument), this));
		}

		public override bool IsType(string type)
		{
			return type == "string";
		}

		public override void Print(Evaluator evaluator, SourceSpan location)
		{
			evaluator.AppendText(Text);
		}

		public override string ToString()
		{
			// The quoted form appears in diagnostics, such as the base ApplyOperator error text.
			// Print emits the raw Text instead.
			return SizeFormatter.Quote(Text);
		}

		public override void WriteTo(string name, TextCopyWriter writer)
		{
			writer.WriteLine(name + " = \"" + Text + "\"");
		}

		/// <summary>
		/// Only another StringValue is accepted. + concatenates, and comparisons use the invariant
		/// culture and return 1 or 0. For example, "ab" &lt; "b" yields 1. Anything else falls
		/// through to the reported error.
		/// </summary>
		public override Value ApplyOperator(string op, SourceSpan location, Evaluator evaluator, Scope2 scope, Value other)
		{
			var otherString = other as StringValue;
			if (otherString != null)
			{
				switch (op)
				{
					case "+":
						return new StringValue(Text + otherString.Text);
					case "==":
						return Convert(Text == otherString.Text);
					case "!=":
						return Convert(Text != otherString.Text);
					case "<":
						return Convert(StringComparer.InvariantCulture.Compare(Text, otherString.Text) < 0);
					case ">":
						return Convert(StringComparer.InvariantCulture.Compare(Text, otherString.Text) > 0);
					case "<=":
						return Convert(StringComparer.InvariantCulture.Compare(Text, otherString.Text) <= 0);
					case ">=":
						return Convert(StringComparer.InvariantCulture.Compare(Text, otherString.Text) >= 0);
				}
			}

			return base.ApplyOperator(op, location, evaluator, scope, other);
		}
	}

	/// <summary>
	/// Field writes through the indexer are queued in PendingFields instead of being stored. They
	/// only take effect when ExtendComposite copies them onto a CompositeValue.
	/// </summary>
	public class EscapedStringValue : StringValue, IFieldSink
	{
		public List<KeyValuePair<string, Value>> PendingFields;

		public EscapedStringValue(string text) : base(text)
		{
		}

		public Value this[string name]
		{
			set
			{
				if (PendingFields == null)
					PendingFields = new List<KeyValuePair<string, Value>>();
				PendingFields.Add(new KeyValuePair<string, Value>(name, value));
			}
		}

		public override void WriteTo(string name, TextCopyWriter writer)
		{
			writer.WriteLine(name + " = \"" + ScopeName.Escape(Text, ContextInfo.Default) + "\"");
		}

		/// <summary>
		/// Leaves the given composite untouched and returns an extended copy. Pending entries are
		/// applied in order, so a later duplicate name overwrites an earlier one. A non-composite
		/// value, or no pending fields, returns the value unchanged.
		/// </summary>
		public Value ExtendComposite(Value value)
		{
			var composite = value as CompositeValue;
			if (composite != null && PendingFields != null)
			{
				var result = new CompositeValue(composite);
				foreach (var entry in PendingFields)
					result[entry.Key] = entry.Value;
				return result;
			}

			return value;
		}
	}

	public class SourceLocationValue : Value, ScriptFunctionValue
	{
		public string FileName;
		public int Start;
		public int End;

		public SourceLocationValue(string fileName, int start, int end)
		{
			FileName = fileName;
			Start = start;
			End = end;
		}

		public override void WriteTo(string name, TextCopyWriter writer)
		{
			// A negative End marks a range with no end, so only the start is written.
			if (End < 0)
			{
				writer.WriteLine(string.Format("{0} = {1} +{2}", name, FileName, Start));
				return;
			}

			writer.WriteLine(string.Format("{0} = {1} +{2}..{3}", name, FileName, Start, End));
		}

		public override string ToString()
		{
			return "Location/range record";
		}

		public override void Print(Evaluator evaluator, SourceSpan location)
		{
			if (evaluator.Context == null)
			{
				evaluator.ReportError(location, "No source file available");
				return;
			}

			// A failed read is reported at the printing location instead of propagating.
			try
			{
				string text = evaluator.Context.ReadSourceRange(FileName, Start, End);
				evaluator.AppendText(text);
			}
			catch (Exception ex)
			{
				evaluator.ReportError(location, ex.Message);
			}
		}

		/// <summary>
		/// Unlike Print, this neither checks Context for null nor catches read failures.
		/// </summary>
		public string GetSourceText(Evaluator evaluator)
		{
			return evaluator.Context.ReadSourceRange(FileName, Start, End);
		}
	}

	/// <summary>
	/// Also represents booleans, as nonzero or zero, which is why IsType accepts both "int" and
	/// "bool".
	/// </summary>
	public class IntegerValue : Value, ScriptFunctionValue
	{
		public int Number;

		public IntegerValue(int number)
		{
			Number = number;
		}

		public IntegerValue(bool value) : this(value ? 1 : 0)
		{
		}

		public override bool IsType(string type)
		{
			return type == "int" || type == "bool";
		}

		public override void Print(Evaluator evaluator, SourceSpan location)
		{
			evaluator.AppendText(Number.ToString());
		}

		public override string ToString()
		{
			return Number.ToString();
		}

		public override void WriteTo(string name, TextCopyWriter writer)
		{
			writer.WriteLine(string.Format("{0} = {1}", name, Number));
		}

		public override Value ApplyOperator(string op, SourceSpan location, Evaluator evaluator, Scope2 scope, Value other)
		{
			// A null other means a unary operator, and only ! and - are handled. Binary operators
			// require another IntegerValue.
			if (other == null)
			{
				switch (op)
				{
					case "!":
						return new IntegerValue(Number == 0 ? 1 : 0);
					case "-":
						return new IntegerValue(-Number);
				}
			}
			else
			{
				var otherInteger = other as IntegerValue;
				if (otherInteger != null)
				{
					// Compute returns null for an unknown operator or a division by zero, which
					// then falls through to the reported error.
					int? result = Compute(op, otherInteger.Number);
					if (result.HasValue)
						return new IntegerValue(result.Value);
				}
			}

			return base.ApplyOperator(op, location, evaluator, scope, other);
		}

		private static int ToInt(bool value)
		{
			if (!value)
				return 0;
			return 1;
		}

		private int? Compute(string op, int other)
		{
			switch (op)
			{
				case "+":
					return Number + other;
				case "-":
					return Number - other;
				case "*":
					return Number * other;
				case "/":
					if (other == 0)
						return null;
					// Division by -1 is done as negation, because int.MinValue / -1 throws in
					// .NET. Other divisions truncate toward zero, so -7 / 2 gives -3.
					return other == -1 ? -Number : Number / other;
				case "<":
					return ToInt(Number < other);
				case "<=":
					return ToInt(Number <= other);
				case ">":
					return ToInt(Number > other);
				case ">=":
					return ToInt(Number >= other);
				case "==":
					return ToInt(Number == other);
				case "!=":
					return ToInt(Number != other);
				// Both operands have already been evaluated, so there is no short-circuit. Any
				// nonzero value counts as true.
				case "&&":
					return ToInt(Number != 0 && other != 0);
				case "||":
					return ToInt(Number != 0 || other != 0);
				default:
					return null;
			}
		}
	}

	public class ArrayValue : ObjectValue
	{
		public readonly Value[] Items;

		/// <summary>
		/// First and Last exist only for non-empty arrays. For an empty array, reading those fields
		/// yields null and reports a missing field.
		/// </summary>
		public ArrayValue(params Value[] items)
		{
			Items = items;
			SetField("IsEmpty", new IntegerValue(items.Length == 0));
			SetField("Length", new IntegerValue(items.Length));
			if (items.Length != 0)
			{
				SetField("First", items[0]);
				SetField("Last", items[items.Length - 1]);
			}

			// Elements that accept fields are marked in place, so a value placed in two arrays
			// keeps the marks from the array built last. With one element, IsFirst and IsLast are
			// both 1. EscapedStringValue elements queue these marks rather than storing them.
			for (int i = 0; i < items.Length; i++)
			{
				var sink = items[i] as IFieldSink;
				if (sink != null)
				{
					sink["IsFirst"] = new IntegerValue(i == 0);
					sink["IsLast"] = new IntegerValue(i == items.Length - 1);
				}
			}
		}

		public override string ToString()
		{
			return string.Format("Array of {0} elements", Items.Length);
		}

		public override void WriteTo(string name, TextCopyWriter writer)
		{
			writer.WriteLine(string.Format("{0} = Array of {1} elements", name, Items.Length));
			using (writer.Indent())
			{
				for (int i = 0; i < Items.Length; i++)
					Items[i].WriteTo(string.Format("[{0}]", i), writer);
			}
		}

		public override bool IsType(string type)
		{
			return type == "Array";
		}

		/// <summary>
		/// A single item is returned unwrapped rather than as a one-element array. Zero items still
		/// produce an empty ArrayValue.
		/// </summary>
		public static Value Create(Value[] items)
		{
			if (items.Length == 1)
				return items[0];
			return new ArrayValue(items);
		}
	}

	/// <summary>
	/// A write-only field target, used by ArrayValue to attach position flags to its elements.
	/// </summary>
	public interface IFieldSink
	{
		Value this[string name] { set; }
	}

	/// <summary>
	/// Read-side field access, used by VariablePath to step from one path segment to the next.
	/// </summary>
	public interface IFieldProvider
	{
		IEnumerable<KeyValuePair<string, Value>> Fields { get; }
		Value GetField(string name);
	}
}
