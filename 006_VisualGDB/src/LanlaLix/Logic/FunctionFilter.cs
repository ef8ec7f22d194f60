using System.Collections.Generic;

namespace LanlaLix.Logic
{
	/// <summary>
	/// Decides which functions get instrumented: every function does except those blacklisted,
	/// e.g. the symbols an RTOS profile names as not instrumentable.
	/// </summary>
	public class FunctionFilter
	{
		readonly HashSet<string> blacklist = new HashSet<string>();

		public void Blacklist(IEnumerable<string> functionNames)
		{
			foreach (var name in functionNames)
				blacklist.Add(name);
		}

		public bool EvaluateFilterFor(string functionName) => !blacklist.Contains(functionName);
	}
}
