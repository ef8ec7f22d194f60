using BSPEngine;

namespace SmarTTY.GUI
{
	/// <summary>Reads the XML files given on the terminal program's command line (connection settings, jobs).</summary>
	public static class Serialization
	{
		public static T Load<T>(string fileName) => XmlTools.LoadObject<T>(fileName);
	}
}
