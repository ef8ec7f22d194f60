/*
 * Exposes the file and line where an item is defined.
 */
using VisualGDBExtensibility;

namespace VisualGDB.Backend.Embedded.Tracing
{
	public interface INavigableCodeLocation
	{
		FileAndLine DefinitionLocation { get; }
	}
}
