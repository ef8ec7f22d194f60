/*
 * Reports a driver's state: loaded, unloaded, loaded without symbols, or error.
 */
namespace VisualGDB.Backend
{
	public enum DriverState
	{
		Loaded,
		Unloaded,
		LoadedWithoutSymbols,
		Error,
	}
}
