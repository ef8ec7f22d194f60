/*
 * Holds one resource's name, type and relative path.
 */
using System;

namespace VisualGDB.Backend
{
	public struct EclipseResource
	{
		public string Name;
		public string Type;
		public string RelativePath;

		public override string ToString()
		{
			return Name + " => " + RelativePath;
		}
	}
}
