using System;
using System.Collections.Generic;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// Source files of a project by full path, ignoring case; the value tells whether the file is
	/// built in the current configuration.
	/// </summary>
	public class SourceFileCollection : Dictionary<string, bool>
	{
		public SourceFileCollection()
			: base(StringComparer.InvariantCultureIgnoreCase)
		{
		}
	}
}
