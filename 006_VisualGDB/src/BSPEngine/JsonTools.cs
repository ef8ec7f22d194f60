using System;
using Newtonsoft.Json;

namespace BSPEngine
{
	/// <summary>
	/// Reads the JSON files that the build tools write (project_description.json, flasher_args.json, ...)
	/// into the plain data classes that mirror them.
	/// </summary>
	public static class JsonTools
	{
		/// <summary>Turns <paramref name="json"/> into an object of <paramref name="type"/>; null text gives null.</summary>
		public static object Deserialize(Type type, string json)
		{
			if (type == null)
				throw new ArgumentNullException(nameof(type));
			if (json == null)
				return null;
			return JsonConvert.DeserializeObject(json, type);
		}
	}
}
