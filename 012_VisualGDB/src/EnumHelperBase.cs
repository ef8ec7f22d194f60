/// <summary>
/// A COM enumerator over a single object (breakpoint): Next hands it out once, then the
/// enumerator is exhausted until Reset. Clone copies the enumerator with its position, so the
/// copy implements the same enumeration interface.
/// </summary>
/// <typeparam name="_ObjIface">The enumerated interface.</typeparam>
/// <typeparam name="_EnumIface">The enumeration interface Clone returns.</typeparam>
internal class EnumHelperBase<_ObjIface, _EnumIface> where _ObjIface : class where _EnumIface : class
{
	public _ObjIface breakpoint;

	private bool _Consumed;

	public int Next(uint celt, _ObjIface[] rgelt, ref uint pceltFetched)
	{
		pceltFetched = 0;
		if (_Consumed || celt == 0 || breakpoint == null)
			return VisualGDB.ComHelperBase.ResultFalse;
		rgelt[0] = breakpoint;
		pceltFetched = 1;
		_Consumed = true;
		return celt == 1 ? VisualGDB.ComHelperBase.ResultOk : VisualGDB.ComHelperBase.ResultFalse;
	}

	public int Skip(uint celt)
	{
		if (celt == 0)
			return VisualGDB.ComHelperBase.ResultOk;
		if (_Consumed || breakpoint == null)
			return VisualGDB.ComHelperBase.ResultFalse;
		_Consumed = true;
		return celt == 1 ? VisualGDB.ComHelperBase.ResultOk : VisualGDB.ComHelperBase.ResultFalse;
	}

	public int Reset()
	{
		_Consumed = false;
		return VisualGDB.ComHelperBase.ResultOk;
	}

	public int Clone(out _EnumIface ppEnum)
	{
		ppEnum = MemberwiseClone() as _EnumIface;
		return ppEnum != null ? VisualGDB.ComHelperBase.ResultOk : VisualGDB.ComHelperBase.ResultFail;
	}

	public int GetCount(out uint pcelt)
	{
		pcelt = breakpoint == null ? 0u : 1u;
		return VisualGDB.ComHelperBase.ResultOk;
	}
}
