/// <summary>
/// The HRESULTs the debug engine's AD7 objects return.
/// </summary>
internal static class AD7
{
	public const int S_OK = 0;
	public const int S_FALSE = 1;
	public const int E_NOTIMPL = unchecked((int)0x80004001);
	public const int E_FAIL = unchecked((int)0x80004005);
}
