/*
 * Pairs a path with a timestamp; both fields are public and mutable.
 */
using System;

namespace VisualGDB.Interfaces
{
	public struct PathWithTimestamp
	{
		public string Path;
		public DateTime Timestamp;
	}
}
