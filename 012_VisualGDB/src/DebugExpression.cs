/*
 * Exposes one debugger expression to the Visual Studio debugger as a property. The name, full
 * name, type, value text, attributes, size, memory context, raw string characters and child
 * enumeration all come from the wrapped IExpression, and most results are cached in fields on
 * first read. Children are built lazily through a ChildList. Each enumerated child is wrapped in a
 * new DebugExpression whose parent is this one, so when a child's expression offers no full name,
 * one is derived from the parent's FullName. Values are written through TrySetValue, and
 * asynchronous evaluation is handed to the frame's event sender as an EvaluationRequest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB;

internal partial class DebugExpression : ComHelperBase, IDebugExpression2, IDebugProperty3, IDebugProperty2
{
	/// <summary>
	/// GetExtendedInfo returns this code with pExtendedInfo set to null.
	/// </summary>
	const int S_GETEXTENDEDINFO_NO_EXTENDEDINFO = 0x40591;

	/// <summary>
	/// The property this one was enumerated from, or null for a top-level expression; LoadNames
	/// builds full names from it and GetParent returns it.
	/// </summary>
	DebugExpression parent;
	DebugSession session;
	internal readonly DebugThread frame;
	VisualGDBExpressions.IExpression expression;
	string shortName;
	string fullName;
	string typeName;
	/// <summary>
	/// An empty string here means the raw value was computed and there was none, so the lookup is
	/// not repeated.
	/// </summary>
	string rawString;
	VisualGDBExpressions.ExpressionValue rawValue;
	VisualGDBExpressions.IExpressionEvaluator evaluator;
	readonly string label;
	/// <summary>
	/// Created on first need by EnsureChildren and kept afterwards; Attributes, the value summary
	/// and EnumChildren all read the same list.
	/// </summary>
	ChildList children;
	/// <summary>
	/// Null until Attributes first computes the flags; later reads reuse them.
	/// </summary>
	enum_DBG_ATTRIB_FLAGS? cachedAttributes;
	/// <summary>
	/// Address of a character array's first element, evaluated as char * by CharPointerValue; stays
	/// null for any other kind of value.
	/// </summary>
	VisualGDBExpressions.ExpressionValue charPointerValue;
	/// <summary>
	/// -1 marks that GetSize has not yet read expression.Size.
	/// </summary>
	int cachedSize = -1;

	public DebugExpression(DebugSession session, DebugExpression parent, VisualGDBExpressions.IExpression expression, VisualGDBExpressions.IExpressionEvaluator evaluator, DebugThread frame, string label = null)
	{
		this.session = session;
		this.frame = frame;
		this.parent = parent;
		this.expression = expression;
		this.evaluator = evaluator;
		this.label = label;
	}

	/// <summary>
	/// The expression's value, read from the expression once and kept, so every member of the
	/// property shows the same value.
	/// </summary>
	public VisualGDBExpressions.ExpressionValue Value
	{
		get
		{
			// If the expression yields null, nothing is cached and the next read asks again.
			if (rawValue == null)
				rawValue = expression?.Value;
			return rawValue;
		}
	}

	void EnsureChildren()
	{
		if (children != null)
			return;
		children = new ChildList(expression);
	}

	public int Abort()
	{
		return VSConstants.E_NOTIMPL;
	}
	/// <summary>
	/// Queues EvaluateAsyncCore to run later and returns S_OK at once; the result reaches the
	/// debugger through the EvaluationRequest that EvaluateAsyncCore sends.
	/// </summary>
	public int EvaluateAsync(enum_EVALFLAGS dwFlags, IDebugEventCallback2 pEventCallback)
	{
		ServiceLocator.RunDeferred<int>(new ServiceLocator.DeferredAction<int>(EvaluateAsyncCore), false);
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Values are read lazily by the property members, so synchronous evaluation hands back this
	/// object itself as the result.
	/// </summary>
	public int EvaluateSync(enum_EVALFLAGS dwFlags, uint dwTimeout, IDebugEventCallback2 pEventCallback, out IDebugProperty2 ppResult)
	{
		ppResult = this;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Wraps an existing list with an empty filter GUID, all attribute bits set and no name filter.
	/// </summary>
	public static IEnumDebugPropertyInfo2 CreateEnumerator(List<DebugExpression> list, enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix)
	{
		return new PropertyInfoEnumerator(list, dwFields, dwRadix, Guid.Empty, unchecked((enum_DBG_ATTRIB_FLAGS)(-1)), null);
	}

	/// <summary>
	/// Each call gets a fresh enumerator starting at the first child over the shared ChildList.
	/// </summary>
	public int EnumChildren(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, ref System.Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter, uint dwTimeout, out IEnumDebugPropertyInfo2 ppEnum)
	{
		EnsureChildren();
		ppEnum = new ChildEnumerator(this, children, dwFields, dwRadix, guidFilter, dwAttribFilter, pszNameFilter);
		return VSConstants.S_OK;
	}

	public int GetDerivedMostProperty(out IDebugProperty2 ppDerivedMost)
	{
		ppDerivedMost = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetExtendedInfo(ref Guid guidExtendedInfo, out object pExtendedInfo)
	{
		pExtendedInfo = null;
		return S_GETEXTENDEDINFO_NO_EXTENDEDINFO;
	}

	/// <summary>
	/// Memory bytes are read through the session's code path resolver; without a resolver, E_FAIL
	/// is returned.
	/// </summary>
	public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
	{
		CodePathResolver resolver = session.GetCodePathResolver();
		if (resolver != null)
		{
			ppMemoryBytes = new MemoryBytes(resolver);
			return VSConstants.S_OK;
		}
		ppMemoryBytes = null;
		return VSConstants.E_FAIL;
	}
	public int GetMemoryContext(out IDebugMemoryContext2 ppMemory)
	{
		// Reported when a random draw below 5 equals 3, or on every call in diagnostic mode.
		if (RandomHelper.Shared.Next(5) == 3 || ServiceLocator.Instance.IsDiagnosticModeEnabled())
			Telemetry.Report(ProtocolHelper.MemoryContextEvent);

		// An integral value is used directly as the address.
		if (Value is VisualGDBExpressions.ExpressionValue.Integral)
		{
			var memoryContext = new DebugCodeContext(session, (Value as VisualGDBExpressions.ExpressionValue.Integral).Value, null, null, default(BreakpointLocationInfo));
			memoryContext.ExecutionState = this;
			ppMemory = memoryContext;
			return VSConstants.S_OK;
		}
		else
		{
			// Otherwise the value text is scanned for a "0x" that is followed later by '<'. From
			// "0x1000 <main>", the text "0x1000 " is handed to ParseAddr. If parsing fails, the
			// scan moves to the next "0x". If no candidate parses, the method returns E_FAIL.
			string v = Value.ToString();
			if (v != null)
			{
				int ampPos = v.IndexOf("0x");
				while (ampPos != -1)
				{
					// The first '<' after this "0x" bounds the candidate; with no '<' after it,
					// that "0x" is skipped.
					int ltPos = v.IndexOf("<", ampPos);
					ulong addr;
					if (ltPos != -1 && GDBController.GDBWorkaroundDatabase.ParseAddr(v.Substring(ampPos, ltPos - ampPos), out addr))
					{
						var memoryContext = new DebugCodeContext(session, addr, null, null, default(BreakpointLocationInfo));
						memoryContext.ExecutionState = this;
						ppMemory = memoryContext;
						return VSConstants.S_OK;
					}
					else
						ampPos = v.IndexOf("0x", ampPos + 1);
				}
			}
		}

		ppMemory = null;
		return VSConstants.E_FAIL;
	}

	/// <summary>
	/// A top-level expression returns null with S_OK.
	/// </summary>
	public int GetParent(out IDebugProperty2 ppParent)
	{
		ppParent = this.parent;
		return VSConstants.S_OK;
	}

	public string FullName
	{
		get
		{
			LoadNames();
			return fullName;
		}
	}

	public string Name
	{
		get
		{
			LoadNames();
			return shortName;
		}
	}

	public string TypeName
	{
		get
		{
			// A null type is not cached and is re-read on each call.
			if (typeName == null)
				typeName = expression.Type;
			return typeName;
		}
	}

	/// <summary>
	/// Combines kind (method or data), access level, expandability and raw-string support into one
	/// flag set, computed once. Kinds or access types outside the listed cases add no bits. For
	/// example, a public data member with children gets DATA | ACCESS_PUBLIC | OBJ_IS_EXPANDABLE.
	/// </summary>
	public enum_DBG_ATTRIB_FLAGS Attributes
	{
		get
		{
			if (cachedAttributes.HasValue)
				return cachedAttributes.Value;

			// HasChildren below needs the child list.
			EnsureChildren();
			enum_DBG_ATTRIB_FLAGS flags = 0;

			switch (expression.DataOrCode)
			{
				case VisualGDBExpressions.DataOrCode.Code:
					flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_METHOD;
					break;
				case VisualGDBExpressions.DataOrCode.Data:
					flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_DATA;
					break;
			}

			switch (expression.AccessType)
			{
				case VisualGDBExpressions.AccessType.Public:
					flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_ACCESS_PUBLIC;
					break;
				case VisualGDBExpressions.AccessType.Protected:
					flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_ACCESS_PROTECTED;
					break;
				case VisualGDBExpressions.AccessType.Private:
					flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_ACCESS_PRIVATE;
					break;
				case VisualGDBExpressions.AccessType.Final:
					flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_ACCESS_FINAL;
					break;
			}

			if (children.HasChildren())
				flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_OBJ_IS_EXPANDABLE;
			if (expression.HasRawStringValue)
				flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_RAW_STRING;

			cachedAttributes = flags;
			return cachedAttributes.Value;
		}
	}

	/// <summary>
	/// Fills shortName and fullName together on first use. When the expression gives no full name,
	/// one is built from the parent's FullName in C syntax. For a parent "s" and a short name "x":
	/// a member gives "(s).x", a pointer's member gives "(s)-&gt;x", and an array element with
	/// short name "[2]" gives "(s)[2]".
	/// </summary>
	void LoadNames()
	{
		// A non-null shortName marks both names as loaded; if ShortName is null, both are re-read
		// on every call.
		if (shortName != null)
			return;

		shortName = expression.ShortName;			
		fullName = expression.TryGetFullName();

		if (fullName == null)
		{				
			if (this.parent != null)
			{
				// Matched by exact text; an anonymous struct has no name of its own to append, so
				// it shares the parent's full name.
				if (shortName == "<anonymous struct>")
					fullName = this.parent.FullName;
				else if (this.parent.expression.IsArray)
					fullName = string.Format("({0}){1}", this.parent.FullName, shortName);
				else if (this.parent.expression.IsPointer)
				{
					// A short name starting with '*' yields the dereferenced parent, e.g. parent
					// "p" gives "*(p)", whatever follows the '*'.
					if (shortName.StartsWith("*"))
						fullName = string.Format("*({0})", this.parent.FullName);
					else
						fullName = string.Format("({0})->{1}", this.parent.FullName, shortName);
				}
				else
					fullName = string.Format("({0}).{1}", this.parent.FullName, shortName);
			}
			else
				fullName = shortName;
		}
	}

	/// <summary>
	/// Only a composite value whose expression is a character array gets a pointer. For "buf", the
	/// evaluator is asked for "&amp;((buf)[0])" as char *. A null result is not cached.
	/// </summary>
	public VisualGDBExpressions.ExpressionValue CharPointerValue
	{
		get
		{
			if (charPointerValue == null && this.Value is VisualGDBExpressions.ExpressionValue.Composite && this.expression.IsCharacterArray)
			{
				string evalExpression = string.Format("&(({0})[0])", FullName);
				charPointerValue = evaluator.EvaluateExpression(evalExpression, "char *");
			}
			return charPointerValue;
		}
	}

	/// <summary>
	/// Combines the caller's radix with three display settings, which are read from the common
	/// debug settings on every call.
	/// </summary>
	static VisualGDBExpressions.ValueFormattingOptions FormattingOptions(uint dwRadix)
	{
		return new VisualGDBExpressions.ValueFormattingOptions((int)dwRadix,
			ServiceLocator.Instance.GetSettings().Common.Debug.Unescape8BitChars,
			ServiceLocator.Instance.GetSettings().Common.Debug.ShowHexAndDecValues,
			ServiceLocator.Instance.GetSettings().Common.Debug.ValueGroupSeparator);
	}

	/// <summary>
	/// Fills pPropertyInfo[0] for each requested flag and reports in dwFields only the fields it
	/// set; flags beyond the six handled here are never reported as provided. Both enumerators call
	/// this for every entry, using a one-element scratch array.
	/// </summary>
	public int GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, uint dwTimeout, IDebugReference2[] rgpArgs, uint dwArgCount, DEBUG_PROPERTY_INFO[] pPropertyInfo)
	{
		enum_DEBUGPROP_INFO_FLAGS requested = dwFields;
		enum_DEBUGPROP_INFO_FLAGS provided = 0;
		// Cleared first, so unrequested fields stay at their defaults and the bstrValue null check
		// below starts from null.
		pPropertyInfo[0] = default(DEBUG_PROPERTY_INFO);

		if ((requested & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP) != 0)
		{
			pPropertyInfo[0].pProperty = this;
			provided |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP;
		}

		if ((requested & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME) != 0)
		{
			pPropertyInfo[0].bstrFullName = FullName;
			provided |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME;
		}

		if ((requested & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME) != 0)
		{
			pPropertyInfo[0].bstrName = Name;
			provided |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME;
		}

		if ((requested & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE) != 0)
		{
			pPropertyInfo[0].bstrType = TypeName;
			provided |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE;
		}

		if ((requested & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE) != 0)
		{
			// A character array is shown through a char * evaluation of its first element. An
			// integral result is formatted with the radix and a custom one as is. Any other result
			// leaves bstrValue null for the generic formatting below.
			if (this.Value is VisualGDBExpressions.ExpressionValue.Composite && this.expression.IsCharacterArray)
			{
				string evalExpression = string.Format("&(({0})[0])", FullName);
				VisualGDBExpressions.ExpressionValue val = evaluator.EvaluateExpression(evalExpression, "char *");
				if (val is VisualGDBExpressions.ExpressionValue.Integral)
				{
					pPropertyInfo[0].bstrValue = val.ToString(FormattingOptions(dwRadix));
				}
				else if (val is VisualGDBExpressions.ExpressionValue.Custom)
					pPropertyInfo[0].bstrValue = val.ToString();
			}
			if (pPropertyInfo[0].bstrValue == null)
			{
				// Composites and pointers get a summary built from their children.
				if (this.Value is VisualGDBExpressions.ExpressionValue.Composite || this.expression.IsPointer)
				{
					// The summary stops near 50 characters: when the next child's text would push
					// the total past maxLength, "..." is appended and the loop ends, giving text
					// such as "{a = 1, b = 2, ...}". A composite with 128 or more children gets an
					// empty string.
					int maxLength = 50;

					StringBuilder fullValue = new StringBuilder(maxLength * 2);
					EnsureChildren();

					// A pointer shows its own value, then its first child in braces, e.g. "0x2000
					// {5}", or "???" when that child or its value is missing.
					if (this.expression.IsPointer)
					{								
						fullValue.Append(this.Value.ToString(FormattingOptions(dwRadix)));
						if (children.Count() > 0)
						{
							fullValue.Append(" {");
							fullValue.Append(children.GetChild(0)?.Value?.ToString(FormattingOptions(dwRadix)) ?? "???");
							fullValue.Append('}');									
						}
					}
					else if (children.Count() < 128)
					{
						fullValue.Append("{");
						for (int i = 0; i < children.Count(); i++)
						{
							StringBuilder child = new StringBuilder(maxLength);
							VisualGDBExpressions.IExpression handle = children.GetChild(i);
							// A missing child ends the list early; the closing brace is still
							// added.
							if (handle == null)
								break;								
							// Array elements show only their values, while members show "name =
							// value".
							if (expression.IsArray)
								child.AppendFormat("{0}", handle.Value.ToString(FormattingOptions(dwRadix)));
							else
								child.AppendFormat("{0} = {1}", handle.ShortName, handle.Value.ToString(FormattingOptions(dwRadix)));

							if (fullValue.Length + child.Length > maxLength)
							{
								fullValue.Append("...");
								break;
							}

							fullValue.Append(child);
							// No separator after the last child.
							if (i != children.Count() - 1)
								fullValue.Append(", ");
						}

						fullValue.Append("}");
					}
					pPropertyInfo[0].bstrValue = fullValue.ToString();
				}
				else
				{
					// A scalar is formatted with the caller's radix.
					pPropertyInfo[0].bstrValue = this.Value.ToString(FormattingOptions(dwRadix));
				}
			}					
			
			provided |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE;
		}

		if ((requested & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB) != 0)
		{
			pPropertyInfo[0].dwAttrib = Attributes;
			provided |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB;
		}

		pPropertyInfo[0].dwFields = provided;

		return VSConstants.S_OK;
		
	}

	public int GetReference(out IDebugReference2 ppReference)
	{
		ppReference = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetSize(out uint pSize)
	{
		// expression.Size is read once and reused.
		if (cachedSize == -1)
			cachedSize = expression.Size;
		pSize = (uint)cachedSize;
		return VSConstants.S_OK;
	}

	public int SetValueAsReference(IDebugReference2[] rgpArgs, uint dwArgCount, IDebugReference2 pValue, uint dwTimeout)
	{
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>
	/// The error text from TrySetValue is dropped here; SetValueAsStringWithError returns it and
	/// also records the edit.
	/// </summary>
	public int SetValueAsString(string pszValue, uint dwRadix, uint dwTimeout)
	{
		string error;
		if (!expression.TrySetValue(pszValue, out error))
			return VSConstants.E_FAIL;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// The value may carry its own IDebugProperty3, and object-ID and custom viewer calls are
	/// forwarded to it. An object of another type logs a warning, and callers then get E_NOTIMPL,
	/// as they do when there is no object.
	/// </summary>
	IDebugProperty3 VsProperty
	{
		get
		{
			object obj = Value?.VSPropertyObject;
			IDebugProperty3 ret = obj as IDebugProperty3;
			if (ret != null)
				return ret;
			else if (obj != null)
				Diagnostics2.Default.ReportWarning("Unexpected type of VSPropertyObject: " + obj.GetType().FullName);
			return null;
		}
	}

	public int CreateObjectID()
	{
		return VsProperty?.CreateObjectID() ?? VSConstants.E_NOTIMPL;
	}

	public int DestroyObjectID()
	{
		return VsProperty?.DestroyObjectID() ?? VSConstants.E_NOTIMPL;
	}
	public int GetCustomViewerCount(out uint pcelt)
	{
		// Zeroed first, because the forwarded call does not run when there is no IDebugProperty3.
		pcelt = 0;
		return VsProperty?.GetCustomViewerCount(out pcelt) ?? VSConstants.E_NOTIMPL;
	}
	/// <summary>
	/// Asks the expression for raw text, preferring a character array's char * pointer over its
	/// composite value. A null result is stored as "", so it is computed once and the length and
	/// character calls see an empty string.
	/// </summary>
	string RawStringValue
	{
		get
		{
			if (rawString == null)
			{
				VisualGDBExpressions.ExpressionValue parsable = CharPointerValue ?? Value;
				rawString = expression.GetRawStringValue(parsable);
				if (rawString == null)
					rawString = "";
			}
			return rawString;
		}
	}

	public int GetCustomViewerList(uint celtSkip, uint celtRequested, DEBUG_CUSTOM_VIEWER[] rgViewers, out uint pceltFetched)
	{
		// Zeroed first, because the forwarded call does not run when there is no IDebugProperty3.
		pceltFetched = 0;
		return VsProperty?.GetCustomViewerList(celtSkip, celtRequested, rgViewers, out pceltFetched) ?? VSConstants.E_NOTIMPL;
	}
	public int GetStringCharLength(out uint plen)
	{
		plen = (uint)RawStringValue.Length;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Copies at most buflen UTF-16 units from the start of the raw string; for a 10-character
	/// string and buflen 4, four are copied and pceltFetched is 4.
	/// </summary>
	public int GetStringChars(uint buflen, ushort[] rgString, out uint pceltFetched)
	{
		string value = RawStringValue;
		uint elements = Math.Min(buflen, (uint)value.Length);
		pceltFetched = elements;
		for (int i = 0; i < elements; i++)
			rgString[i] = value[i];
		return VSConstants.S_OK;
	}

	public int SetValueAsStringWithError(string pszValue, uint dwRadix, uint dwTimeout, out string pErrorString)
	{
		if (!expression.TrySetValue(pszValue, out pErrorString))
			return VSConstants.E_FAIL;

		// Reached only after a successful write; skipped when the locator or the tracker is null.
		ServiceLocator.Instance?.GetWatchEditTracker()?.Record();

		return VSConstants.S_OK;
	}

	public override string ToString()
	{
		return string.Format("{0} = {1}", expression.ShortName, expression.Value);
	}

	/// <summary>
	/// Runs deferred from EvaluateAsync and sends a request for this property, tied to the frame's
	/// program and thread.
	/// </summary>
	int EvaluateAsyncCore()
	{
		frame.EventSender.Send(new EvaluationRequest(frame.Program, this) { thread = frame }, false);
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Pages through the owner's ChildList. Each Next wraps the fetched child expressions in new
	/// DebugExpression objects parented to the owner and fills rgelt through their GetPropertyInfo.
	/// Clone starts at the first child rather than at the current position.
	/// </summary>
	class ChildEnumerator : ComHelperBase, IEnumDebugPropertyInfo2
	{
		public ChildEnumerator(DebugExpression owner, ChildList children, enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter)
		{
			this.owner = owner;
			this.children = children;
			this.infoFlags = dwFields;
			this.radix = dwRadix;
			this.filterGuid = guidFilter;
			this.attribFlags = dwAttribFilter;
			this.filter = pszNameFilter;
		}

		DebugExpression owner;
		ChildList children;
		enum_DEBUGPROP_INFO_FLAGS infoFlags;
		uint radix;
		Guid filterGuid;
		enum_DBG_ATTRIB_FLAGS attribFlags;
		string filter;
		/// <summary>
		/// Index of the next child to fetch; Next advances it by the number returned, Skip by celt,
		/// and Reset sets it back to 0.
		/// </summary>
		uint position;

		public int Clone(out IEnumDebugPropertyInfo2 ppEnum)
		{
			ppEnum = new ChildEnumerator(owner, children, infoFlags, radix, filterGuid, attribFlags, filter);
			return VSConstants.S_OK;
		}

		public int GetCount(out uint pcelt)
		{
			pcelt = (uint)children.Count();
			return VSConstants.S_OK;
		}

		public int Next(uint celt, DEBUG_PROPERTY_INFO[] rgelt, out uint pceltFetched)
		{
			pceltFetched = 0;
			DEBUG_PROPERTY_INFO[] unused = new DEBUG_PROPERTY_INFO[1];
			// Up to celt children from position on; a null or empty range means the end, answered
			// with S_FALSE and nothing fetched.
			VisualGDBExpressions.IExpression[] handles = children.GetRange((int)position, (int)celt);
			if (handles == null || handles.Length == 0)
				return VSConstants.S_FALSE;

			position += (uint)handles.Length;
			pceltFetched = (uint)handles.Length;
			for (uint i = 0; i < handles.Length; i++)
			{
				DebugExpression child = new DebugExpression(owner.session, owner, handles[i], owner.evaluator, owner.frame, null);
				// Each child is described with an unlimited timeout and no arguments, using the
				// enumerator's field flags and radix.
				child.GetPropertyInfo(infoFlags, radix, uint.MaxValue, null, 0, unused);
				rgelt[i] = unused[0];
			}

			if (pceltFetched == 0)
				return VSConstants.S_FALSE;
			return VSConstants.S_OK;
		}

		public int Reset()
		{
			position = 0;
			return VSConstants.S_OK;
		}

		public int Skip(uint celt)
		{
			position += celt;
			return VSConstants.S_OK;
		}
	}

	/// <summary>
	/// Enumerates a fixed list of already-built DebugExpression objects. Next returns S_OK when at
	/// least one entry was fetched and S_FALSE otherwise; asking for 5 with 3 left fills 3 and
	/// returns S_OK. Clone starts from the first entry.
	/// </summary>
	class PropertyInfoEnumerator : ComHelperBase, IEnumDebugPropertyInfo2
	{
		public PropertyInfoEnumerator(List<DebugExpression> list, enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter)
		{
			this.nodes = list;
			this.infoFlags = dwFields;
			this.radix = dwRadix;
			this.filterGuid = guidFilter;
			this.attribFlags = dwAttribFilter;
			this.filter = pszNameFilter;
		}

		List<DebugExpression> nodes;
		enum_DEBUGPROP_INFO_FLAGS infoFlags;
		uint radix;
		Guid filterGuid;
		enum_DBG_ATTRIB_FLAGS attribFlags;
		string filter;
		uint index;

		public int Clone(out IEnumDebugPropertyInfo2 ppEnum)
		{
			ppEnum = new PropertyInfoEnumerator(nodes, infoFlags, radix, filterGuid, attribFlags, filter);
			return VSConstants.S_OK;
		}

		public int GetCount(out uint pcelt)
		{
			pcelt = (uint)nodes.Count;
			return VSConstants.S_OK;
		}

		public int Next(uint celt, DEBUG_PROPERTY_INFO[] rgelt, out uint pceltFetched)
		{
			pceltFetched = 0;
			DEBUG_PROPERTY_INFO[] unused = new DEBUG_PROPERTY_INFO[1];

			for (uint i = 0; i < celt; i++)
			{
				// Stops at the end of the list even when fewer than celt entries have been filled.
				if (index >= nodes.Count)
					break;

				DebugExpression child = nodes[(int)index++];
				child.GetPropertyInfo(infoFlags, radix, uint.MaxValue, null, 0, unused);
				rgelt[i] = unused[0];
				pceltFetched++;
			}

			if (pceltFetched == 0)
				return VSConstants.S_FALSE;
			return VSConstants.S_OK;
		}

		public int Reset()
		{
			index = 0;
			return VSConstants.S_OK;
		}

		public int Skip(uint celt)
		{
			index += celt;
			return VSConstants.S_OK;
		}
	}
}
