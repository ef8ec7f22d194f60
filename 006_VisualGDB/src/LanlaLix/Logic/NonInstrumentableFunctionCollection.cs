/*
 * Decides whether a function may be instrumented. The four profiler hook names are refused first,
 * then exact names, prefixes and substrings, and last the optional FunctionFilter blacklist.
 * CombineWith merges two collections by joining each list.
 */
using System.Linq;
using MeldeTia.Tools;

namespace LanlaLix.Logic
{
	public struct NonInstrumentableFunctionCollection
	{
		public string[] Names;
		public string[] Prefixes;
		public string[] Substrings;

		public bool IsFunctionInstrumentable(string func, FunctionFilter optionalConfig = null)
		{
			if (func == InstrumentedBinary.InstrumentingProfilerHookName || func == InstrumentedBinary.TimingRecorderHookName || func == InstrumentedBinary.StackVerifierHookName || func == InstrumentedBinary.TimingRecorderAndStackVerifierHookName)
				return false;

			foreach (var k in Names.EnsureNotNull())
				if (func == k)
					return false;

			// StartsWith here uses the current culture; for example, a prefix "vPort" refuses
			// "vPortYield".
			foreach (var i in Prefixes.EnsureNotNull())
				if (func.StartsWith(i))
					return false;

			foreach (var k in Substrings.EnsureNotNull())
				if (func.Contains(k))
					return false;

			if (optionalConfig == null)
				return true;
			return optionalConfig.EvaluateFilterFor(func);
		}

		public NonInstrumentableFunctionCollection CombineWith(NonInstrumentableFunctionCollection? right)
		{
			// With no right-hand collection, the receiver itself is returned unchanged.
			if (!right.HasValue)
				return this;
			// Entries present in both collections appear twice; the checks only test whether a
			// match exists.
			return new NonInstrumentableFunctionCollection
			{
				Names = Names.EnsureNotNull().Concat(right.Value.Names.EnsureNotNull()).ToArray(),
				Prefixes = Prefixes.EnsureNotNull().Concat(right.Value.Prefixes.EnsureNotNull()).ToArray(),
				Substrings = Substrings.EnsureNotNull().Concat(right.Value.Substrings.EnsureNotNull()).ToArray()
			};
		}
	}
}
