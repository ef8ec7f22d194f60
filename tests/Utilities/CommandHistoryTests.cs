/*
 * Uses reflection to drive the internal CommandHistory. Add records the entered commands, Current
 * is the newest one, and Move steps through the history and wraps at either end. Only the ten
 * newest commands are kept.
 */
using System;
using Xunit;

namespace Core.Tests.Utilities
{
    public class CommandHistoryTests
    {
        static readonly Type HistoryType = typeof(CollectionUtilities).Assembly.GetType("CommandHistory", true);

        /// <summary>
        /// Each test gets a fresh history, created through a non-public constructor.
        /// </summary>
        readonly object history = Activator.CreateInstance(HistoryType, true);

        void Add(string command) => HistoryType.GetMethod("Add").Invoke(history, new object[] { command });
        string Move(int delta) => (string)HistoryType.GetMethod("Move").Invoke(history, new object[] { delta });
        string Current => (string)HistoryType.GetProperty("Current").GetValue(history);

        [Fact]
        public void UpAndDownBrowseEnteredCommandsNewestFirstAndWrap()
        {
            // An empty history gives null instead of throwing.
            Assert.Null(Move(-1));
            Assert.Null(Current);
            Add("bt");
            Add("info locals");
            Add("next");
            Add("bt");

            Assert.Equal("bt", Current);
            // The first step down returns the newest command itself, older ones follow, and the
            // sequence then wraps; Move(1) steps the other way.
            Assert.Equal("bt", Move(-1));
            Assert.Equal("next", Move(-1));
            Assert.Equal("info locals", Move(-1));
            Assert.Equal("bt", Move(-1));
            Assert.Equal("info locals", Move(1));
        }

        [Fact]
        public void OnlyTheTenNewestCommandsAreKept()
        {
            for (int i = 0; i <= 10; i++)
                Add("cmd" + i);
            Assert.Equal("cmd10", Current);
            // cmd0 was dropped when cmd10 arrived, so stepping forward from the newest wraps to
            // cmd1, the oldest entry kept.
            Assert.Equal("cmd1", Move(1));
        }
    }
}
