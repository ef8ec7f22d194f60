/*
 * Checks which functions may be instrumented: combined collections exclude exact names, prefixes
 * and substrings, the timing recorder's hook is excluded as well, and an optional filter's
 * blacklist decides the names the lists leave open.
 */
using LanlaLix.Logic;
using Xunit;

namespace Core.Tests.LiveWatch
{
    public class NonInstrumentableFunctionCollectionTests
    {
        [Fact]
        public void ListsAndHooksExcludeAndTheFilterDecidesTheRest()
        {
            // CombineWith yields a collection that applies the lists of both.
            var functions = new NonInstrumentableFunctionCollection { Names = new[] { "main" }, Prefixes = new[] { "__" } }
                .CombineWith(new NonInstrumentableFunctionCollection { Substrings = new[] { "Handler" } });
            var filter = new FunctionFilter();
            filter.Blacklist(new[] { "idle" });

            Assert.False(functions.IsFunctionInstrumentable("main"));
            Assert.False(functions.IsFunctionInstrumentable("__libc_init"));
            Assert.False(functions.IsFunctionInstrumentable("SysTick_Handler"));
            Assert.False(functions.IsFunctionInstrumentable(InstrumentedBinary.TimingRecorderHookName));
            // "idle" is on none of the lists, so without a filter it may be instrumented.
            Assert.True(functions.IsFunctionInstrumentable("idle"));
            Assert.False(functions.IsFunctionInstrumentable("idle", filter));
            // "compute" is not blacklisted, so the filter lets it through.
            Assert.True(functions.IsFunctionInstrumentable("compute", filter));
        }
    }
}
