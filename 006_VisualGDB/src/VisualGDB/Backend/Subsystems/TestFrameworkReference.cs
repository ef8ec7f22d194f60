/*
 * Names a test framework by ID, with its configuration as properties.
 */
using VisualGDBProjectHelpers;

namespace VisualGDB.Backend.Subsystems
{
	public class TestFrameworkReference
	{
		public string ID;
		public PropertyDictionary Configuration;
	}
}
