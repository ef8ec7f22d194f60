/*
 * Carries two ulong counters, Used and Total, in a struct marked [Serializable] so it can be
 * passed by value through .NET serialization.
 */
using System;

namespace VisualGDB.AutoTests
{
	[Serializable]
	public struct TestableMemoryUtilizationSummary
	{
		public ulong Used;
		public ulong Total;
	}
}
