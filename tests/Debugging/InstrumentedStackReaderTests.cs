/*
 * The stack reader is a type looked up by name and driven through reflection. Feed passes raw
 * bytes written as hex, and Read asks for a whole stack, which comes back as a list of frame
 * objects whose public fields F reads. A record split across feeds gives no stack until its last
 * byte arrives. A record that fails to decode throws from Read.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Core.Tests.Debugging
{
    public class InstrumentedStackReaderTests
    {
        /// <summary>
        /// GetType with true throws when the name is not found, so every test fails at once.
        /// </summary>
        static readonly Type ReaderType = typeof(TransactionalBitReader).Assembly.GetType("InstrumentedStackReader", true);
        /// <summary>
        /// Passing true allows a non-public constructor. xUnit makes a new class instance per test,
        /// so each test starts with an empty reader.
        /// </summary>
        readonly object reader = Activator.CreateInstance(ReaderType, true);

        void Feed(string hex)
        {
            // Two hex digits make one byte; an odd trailing digit is dropped.
            var bytes = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            ReaderType.GetMethod("Feed").Invoke(reader, new object[] { bytes, 0, bytes.Length });
        }

        IList Read(bool reverse = false)
        {
            // args[0] receives the out list and args[1] is the reverse flag; after Invoke the list
            // is read back from args[0].
            var args = new object[] { null, reverse };
            // false means the record is not complete yet, returned as null.
            try { return (bool)ReaderType.GetMethod("TryReadStack").Invoke(reader, args) ? (IList)args[0] : null; }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        static object F(object frame, string field) => frame.GetType().GetField(field).GetValue(frame);

        [Fact]
        public void StacksAreRebuiltFromDeltaFramesAndTheCompletedFrameIsChargedToItsCaller()
        {
            // 2 new frames (+0x1000, +0x20 inlined), unwinding result 100 with hit count 7.
            Feed("02" + "0040" + "8200" + "9201" + "0E00");
            var stack = Read();
            Assert.Equal(new object[] { 0x1000UL, 0x1020UL }, stack.Cast<object>().Select(f => F(f, "Address")));
            Assert.Equal(7u, F(stack[1], "Flags"));
            Assert.Equal(100UL, F(stack[0], "CumulativeLength"));
            Assert.Equal(100u, F(stack[0], "Extra"));

            // Keep 1 frame, add one at +0x10 from the last decoded address; the record arrives in two parts.
            Feed("1140");
            // With only part of the record fed, Read gives null and keeps the bytes already fed
            // for the next call.
            Assert.Null(Read());
            Feed("001400");
            stack = Read();
            Assert.Equal(new object[] { 0x1000UL, 0x1030UL }, stack.Cast<object>().Select(f => F(f, "Address")));
            Assert.Equal(105UL, F(stack[0], "CumulativeLength"));
            Assert.Equal(100u, F(stack[0], "Extra"));

            // Thread 5 starts its own stack; switching back to thread 0 finds the first stack kept.
            Feed("FFFF7F0000" + "0A00" + "01" + "0004" + "0400");
            Assert.Equal(new object[] { 0x1130UL }, Read().Cast<object>().Select(f => F(f, "Address")));
            Feed("FFFF7F0000" + "0000" + "20" + "2400");
            stack = Read();
            Assert.Equal(2, stack.Count);
            Assert.Equal(9u, F(stack[1], "Length"));
        }

        [Fact]
        public void ReverseOrderPutsTheFirstSentFrameLast()
        {
            Feed("02" + "0040" + "8200" + "0400");
            var stack = Read(reverse: true);
            Assert.Equal(new object[] { 0x1020UL, 0x1000UL }, stack.Cast<object>().Select(f => F(f, "Address")));
            Assert.Equal(1UL, F(stack[0], "CumulativeLength"));
        }

        [Theory]
        [InlineData("50", "too many reported frames")]
        [InlineData("FFFFFF0000", "invalid instrumented frame count")]
        [InlineData("000000", "no frames found")]
        public void CorruptRecordsThrowAndLeaveNoTransactionOpen(string record, string message)
        {
            Feed(record);
            Assert.Contains(message, Assert.ThrowsAny<Exception>(() => Read()).Message);
            // Feeding after the throw must still succeed, which fails if the bad record left a
            // read open.
            Feed("00");
        }
    }
}
