/*
 * Presents a named set of registers as an expression tree. The group is a read-only node whose
 * value is its name and whose children are RegisterExpression leaves. Each leaf holds its value as
 * text, raises ValueChanged every time its Value is read, and writes new values through the host
 * stack frame using a "$"-prefixed name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class RegisterGroup : VisualGDBExpressions.IExpression
{
	public readonly string name;
	public readonly DebugStackFrame host;

	public readonly List<RegisterExpression> registers = new List<RegisterExpression>();

	public RegisterGroup(string name, DebugStackFrame host)
	{
		this.name = name;
		this.host = host;
	}

	public int ChildCount
	{
		get
		{
			return registers.Count;
		}
	}

	/// <summary>
	/// The handler runs each time the new register's Value is read, because that getter is the only
	/// place ValueChanged is raised.
	/// </summary>
	public void AddRegister(string displayValue, string Value, EventHandler onValueAccessed)
	{
		RegisterExpression reg = new RegisterExpression(displayValue, Value, host);
		reg.ValueChanged += onValueAccessed;
		registers.Add(reg);
	}

	public string ShortName
	{
		get
		{
			return name;
		}
	}

	public string Type
	{
		get
		{
			return "Register group";
		}
	}

	public bool HasRawStringValue
	{
		get { return false; }
	}

	public string GetRawStringValue(VisualGDBExpressions.ExpressionValue value)
	{
		return null;
	}

	public bool IsArray
	{
		get { return false; }
	}

	public bool IsPointer
	{
		get { return false; }
	}

	public bool IsCharacterArray
	{
		get { return false; }
	}

	public int Size
	{
		get { return 0; }
	}

	public VisualGDBExpressions.ExpressionValue Value
	{
		// A new Custom value showing the group name on each read.
		get { return new VisualGDBExpressions.ExpressionValue.Custom(name); }
	}

	public VisualGDBExpressions.IExpressionChildProvider Children
	{
		// Each read takes a copy of the register list, so registers added later appear only in
		// later reads.
		get { return new VisualGDBExpressions.StaticChildProvider(registers.Cast<VisualGDBExpressions.IExpression>().ToList()); }
	}

	public VisualGDBExpressions.AccessType AccessType
	{
		get { return VisualGDBExpressions.AccessType.Invalid; }
	}

	public VisualGDBExpressions.DataOrCode DataOrCode
	{
		get { return VisualGDBExpressions.DataOrCode.Data; }
	}

	public string TryGetFullName()
	{
		return null;
	}

	public string FullNameForEvaluator
	{
		get { return null; }
	}

	public bool TrySetValue(string value, out string errorText)
	{
		errorText = "Cannot set a value of a register group";
		return false;
	}

	public class RegisterExpression : VisualGDBExpressions.IExpression
	{
		public readonly string shortName;
		/// <summary>
		/// Shown unchanged as the register's value text.
		/// </summary>
		public string value;
		public DebugStackFrame host;

		public RegisterExpression(string displayValue, string Value, DebugStackFrame host)
		{
			this.shortName = displayValue;
			this.value = Value;
			this.host = host;
		}

		public string ShortName
		{
			get
			{
				return shortName;
			}
		}

		public override string ToString()
		{
			return shortName;
		}

		public string Type
		{
			get
			{
				return "";
			}
		}

		public bool HasRawStringValue
		{
			get { return false; }
		}

		public string GetRawStringValue(VisualGDBExpressions.ExpressionValue value)
		{
			return null;
		}

		public bool IsArray
		{
			get { return false; }
		}

		public bool IsPointer
		{
			get { return false; }
		}

		public bool IsCharacterArray
		{
			get { return false; }
		}

		public int Size
		{
			get { return 0; }
		}

		public VisualGDBExpressions.ExpressionValue Value
		{
			get
			{
				// Subscribers are notified on every read, before the value is returned, so just
				// displaying the register raises the event.
				if (ValueChanged != null)
					ValueChanged(this, EventArgs.Empty);
				return new VisualGDBExpressions.ExpressionValue.Custom(value);
			}
		}

		public VisualGDBExpressions.IExpressionChildProvider Children
		{
			get { return null; }
		}

		public VisualGDBExpressions.AccessType AccessType
		{
			get { return VisualGDBExpressions.AccessType.Invalid; }
		}

		public VisualGDBExpressions.DataOrCode DataOrCode
		{
			get { return VisualGDBExpressions.DataOrCode.Data; }
		}

		public string TryGetFullName()
		{
			return FullNameForEvaluator;
		}

		public string FullNameForEvaluator
		{
			// The register name prefixed with "$", e.g. "pc" gives "$pc"; this is the name used
			// for both TryGetFullName and writes.
			get { return "$" + shortName; }
		}

		public event EventHandler ValueChanged;

		/// <summary>
		/// Any exception from SetExpressionValue becomes a false result, with its message as the
		/// error text.
		/// </summary>
		public bool TrySetValue(string value, out string errorText)
		{
			try
			{
				host.SetExpressionValue(TryGetFullName(), value);
				errorText = null;
				return true;
			}
			catch (Exception e)
			{
				errorText = e.Message;
				return false;
			}
		}
	}
}
