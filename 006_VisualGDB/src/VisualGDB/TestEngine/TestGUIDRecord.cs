/*
 * Pairs a test name with its GUID.
 */
using System;

namespace VisualGDB.TestEngine
{
	public struct TestGUIDRecord
	{
		public string TestName;
		public Guid GUID;
	}
}
