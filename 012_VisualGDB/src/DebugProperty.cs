/*
 * Presents a fixed name and value string as a debugger property and expression, tied to the
 * DebugThread it came from. GetPropertyInfo fills only the fields the caller requests. When
 * attributes are requested, it marks the value as an error. Evaluation computes nothing:
 * EvaluateSync hands back this object, and EvaluateAsync defers Evaluate, which sends a completion
 * event carrying this object through the thread's engine. Editing, children, memory and most other
 * queries return failure codes.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

internal class DebugProperty
	: VisualGDB.ComHelperBase
	, IDebugProperty3
	, IDebugProperty2
	, IDebugExpression2
{
	readonly string m_name;
	readonly string m_value;
	public readonly DebugThread Source;

	public DebugProperty(DebugThread thread, string name, string value)
	{
		Source = thread;
		m_name = name;
		m_value = value;
	}
	
	/// <summary>
	/// Returns the value and adds testFlag to setFlags only if requestedFlags contains it.
	/// Otherwise it returns default(T) and leaves setFlags unchanged, so dwFields lists exactly the
	/// fields that were filled. For example, requesting NAME|VALUE sets bstrName and bstrValue and
	/// makes dwFields NAME|VALUE, while bstrFullName stays null.
	/// </summary>
	private T SetIfRequested<T>(enum_DEBUGPROP_INFO_FLAGS requestedFlags, enum_DEBUGPROP_INFO_FLAGS testFlag, T valueIfNotZero, ref enum_DEBUGPROP_INFO_FLAGS setFlags)
	{
		if ((requestedFlags & testFlag) == 0)
			return default(T);

		setFlags |= testFlag;
		return valueIfNotZero;
	}

	public int GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, uint dwTimeout, IDebugReference2[] rgpArgs, uint dwArgCount, DEBUG_PROPERTY_INFO[] pPropertyInfo)
	{
		DEBUG_PROPERTY_INFO ret = new DEBUG_PROPERTY_INFO();
		ret.bstrName = SetIfRequested(dwFields, enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME, m_name, ref ret.dwFields);
		// The full name is the same string as the short name.
		ret.bstrFullName = SetIfRequested(dwFields, enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME, m_name, ref ret.dwFields);
		ret.bstrValue = SetIfRequested(dwFields, enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE, m_value, ref ret.dwFields);
		ret.pProperty = SetIfRequested(dwFields, enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP, this, ref ret.dwFields);
		ret.dwAttrib = SetIfRequested(dwFields, enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB, enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_ERROR, ref ret.dwFields);
		// Only the first element is written, so the caller must pass an array of at least one.
		pPropertyInfo[0] = ret;

		return VSConstants.S_OK;
	}

	public int SetValueAsString(string pszValue, uint dwRadix, uint dwTimeout)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int SetValueAsReference(IDebugReference2[] rgpArgs, uint dwArgCount, IDebugReference2 pValue, uint dwTimeout)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int EnumChildren(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, ref Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter, uint dwTimeout, out IEnumDebugPropertyInfo2 ppEnum)
	{
		ppEnum = null;
		return VSConstants.S_FALSE;
	}

	public int GetParent(out IDebugProperty2 ppParent)
	{
		ppParent = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetDerivedMostProperty(out IDebugProperty2 ppDerivedMost)
	{
		ppDerivedMost = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
	{
		ppMemoryBytes = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetMemoryContext(out IDebugMemoryContext2 ppMemory)
	{
		ppMemory = null;
		return VSConstants.E_FAIL;
	}

	public int GetSize(out uint pdwSize)
	{
		pdwSize = 0;
		return VSConstants.E_NOTIMPL;
	}

	public int GetReference(out IDebugReference2 ppReference)
	{
		ppReference = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetExtendedInfo(ref Guid guidExtendedInfo, out object pExtendedInfo)
	{
		pExtendedInfo = null;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>
	/// The string length is reported as 0 and GetStringChars fails, so no raw string contents are
	/// exposed.
	/// </summary>
	public int GetStringCharLength(out uint pLen)
	{
		pLen = 0;
		return VSConstants.S_OK;
	}

	public int GetStringChars(uint buflen, ushort[] rgString, out uint pceltFetched)
	{
		pceltFetched = 0;
		return VSConstants.E_FAIL;
	}

	public int CreateObjectID()
	{
		return VSConstants.E_NOTIMPL;
	}

	public int DestroyObjectID()
	{
		return VSConstants.E_NOTIMPL;
	}

	public int GetCustomViewerCount(out uint pcelt)
	{
		pcelt = 0;
		return VSConstants.S_OK;	
	}

	public int GetCustomViewerList(uint celtSkip, uint celtRequested, DEBUG_CUSTOM_VIEWER[] rgViewers, out uint pceltFetched)
	{
		pceltFetched = 0;
		return VSConstants.E_NOTIMPL;
	}

	public int SetValueAsStringWithError(string pszValue, uint dwRadix, uint dwTimeout, out string errorString)
	{
		errorString = null;
		return VSConstants.E_NOTIMPL;
	}

	public int EvaluateAsync(enum_EVALFLAGS dwFlags, IDebugEventCallback2 pExprCallback)
	{
		// Neither dwFlags nor pExprCallback is used. Completion is reported later through the
		// thread's engine, not through the supplied callback.
		ServiceLocator.RunDeferred(new ServiceLocator.DeferredAction<int>(Evaluate), false);
		return VSConstants.S_OK;
	}

	public int Abort()
	{
		return VSConstants.E_NOTIMPL;
	}

	public int EvaluateSync(enum_EVALFLAGS dwFlags, uint dwTimeout, IDebugEventCallback2 pExprCallback, out IDebugProperty2 ppResult)
	{
		ppResult = this;
		return VSConstants.S_OK;
	}

	int Evaluate()
	{
		// The event gets the thread's program and this property, and its thread is set to Source
		// before it is sent.
		Source.Engine.Send(new ExpressionEvaluationCompleteEvent(Source.Program, this) { thread = Source }, false);
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Completion event for an evaluation. GetExpression and GetResult both return the same
	/// DebugProperty.
	/// </summary>
	class ExpressionEvaluationCompleteEvent : CreateDebugEvent, IDebugExpressionEvaluationCompleteEvent2
	{
		DebugProperty m_prop;

		public ExpressionEvaluationCompleteEvent(IDebugProgram2 p, DebugProperty prop) : base(p)
		{
			m_prop = prop;
		}

		public override Type EventInterface
		{
			get { return typeof(IDebugExpressionEvaluationCompleteEvent2); }
		}

		public int GetExpression(out IDebugExpression2 ppExpr)
		{
			ppExpr = m_prop;
			return VSConstants.S_OK;
		}

		public int GetResult(out IDebugProperty2 ppResult)
		{
			ppResult = m_prop;
			return VSConstants.S_OK;
		}
	}
}
