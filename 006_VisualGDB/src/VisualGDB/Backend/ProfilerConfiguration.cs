/*
 * Holds the profiler's list of functions that must not be instrumented.
 */
using LanlaLix.Logic;

namespace VisualGDB.Backend
{
    public class ProfilerConfiguration
    {
        public NonInstrumentableFunctionCollection NonInstrumentableFunctions;
    }
}
