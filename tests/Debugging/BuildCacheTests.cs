/*
 * Exercises BuildCache, which loads the symbols of a binary for the units attached to it. The
 * binary is a program that gcc builds afresh for each test instance, and Dispose deletes its
 * folder. FileSource serves a local file as a download source, and the tests set its Checksum to
 * the path of the cache file. Channel records each unit event as text. The tests follow how the
 * flags that a channel or handle asks for decide how much is loaded, how handles share one load,
 * how a broken cache file is reported, how section addresses given for an object file move its
 * symbols, and how a tracked unit reloads once its file has changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace Core.Tests.Debugging
{
    public class BuildCacheTests : IDisposable
    {
        /// <summary>
        /// Built by the helper of the DWARF tests: program p, with add and main, in its own temp
        /// folder.
        /// </summary>
        readonly string _binary = DwarfDebugInfoTests.BuildProgram();

        /// <summary>
        /// Deletes the whole folder, including the .o, .cache and q files that some tests add next
        /// to the binary.
        /// </summary>
        public void Dispose() => Directory.Delete(Path.GetDirectoryName(_binary), true);

        class FileSource : IDownloadSource
        {
            public string Url { get; set; }
            public string FileName => Url;
            public string Checksum { get; set; }
            /// <summary>
            /// Opens the local file anew on each call, so a replaced file is read as it now is.
            /// </summary>
            public Stream OpenStream(IProgressReporter2 progress) => File.OpenRead(Url);
            /// <summary>
            /// The file's last write time, which the change-tracking test moves a minute ahead.
            /// </summary>
            public DateTime GetTimestamp() => File.GetLastWriteTime(Url);
        }

        // Records what each unit event brings; answers the flags it is given when asked.
        class Channel : IMessageChannel
        {
            /// <summary>
            /// Changed between calls to choose what the next load asks for.
            /// </summary>
            public ConnectionFlags2 Answer;
            public readonly List<string> Events = new List<string>();

            /// <summary>
            /// Returns the same flags for every unit and context.
            /// </summary>
            public ConnectionFlags2 Send(IUnitSnapshot snapshot, ChannelContext context) => Answer;

            public void Receive(ISessionContext session, ChannelContext context)
            {
                // An event reads as context:name, where name is the name of the add entry or none
                // when no symbols came. +frames is added when extra ranges are present.
                Events.Add(context + ":" + (session.Output == null ? "none" : session.Output.FindEntry("add").Name) +
                    (session.Output?.ExtraRanges == null ? "" : "+frames"));
            }
        }

        [Fact]
        public void AttachedUnitsLoadTheSymbolsTheirChannelsNeedAndDetach()
        {
            var sink = new DiagnosticSink();
            using (var cache = new BuildCache(sink))
            {
                var channel = new Channel { Answer = ConnectionFlags2.Write };
                cache.AddHandler(channel);
                // A channel is already registered, so attaching loads the symbols at once; that is
                // why an event exists before any handle is taken.
                var unit = (BuildCache.TrackedUnit)cache.BeginUnit(new FileSource { Url = _binary }, new CommandRequest(), UnitOptions.None, "tag");

                // A channel that asks for Write gets the full symbols, with the frame index.
                Assert.Equal(new[] { "Loaded:add+frames" }, channel.Events);
                Assert.Same(unit, Assert.Single(cache.UnitsSnapshot));
                // The lookup goes by the tag's type: the string tag finds the unit, and no unit
                // has a Version tag.
                Assert.Same(unit, cache.FindByTag<string>());
                Assert.Null(cache.FindByTag<Version>());

                // Asking for neither flag gets only the basic symbols, asking for Read none.
                channel.Answer = ConnectionFlags2.None;
                ((ICommandSink)unit).Handle(new CommandRequest());
                channel.Answer = ConnectionFlags2.Read | ConnectionFlags2.Write;
                ((ICommandSink)unit).Handle(new CommandRequest());
                ((ICommandSink)unit).Reset();
                // Four events in order: one on attach, one for each Handle call, then Removed from
                // Reset. EventSequence counts the same four.
                Assert.Equal(new[] { "Loaded:add+frames", "Loaded:add", "Loaded:none", "Removed:none" }, channel.Events);
                Assert.Equal(4, cache.EventSequence);
                Assert.Empty(cache.UnitsSnapshot);
                // A detached unit hands out no handle.
                Assert.Null(unit.AcquireHandle(ConnectionFlags2.Write));
            }
        }

        [Fact]
        public void HandlesShareOneLoadAndExecuteHoldsTheReader()
        {
            var messages = new List<string>();
            var sink = new DiagnosticSink();
            // Only critical messages are collected, and the broken cache file is expected to raise
            // exactly one.
            sink.LogCritical += (ex, msg) => messages.Add(msg);
            string cacheFile = _binary + ".cache";
            // Plain text at the cache path, so reading it as a cache fails.
            File.WriteAllText(cacheFile, "not a cache");
            using (var cache = new BuildCache(sink))
            {
                var unit = (BuildCache.TrackedUnit)cache.BeginUnit(new FileSource { Url = _binary, Checksum = cacheFile }, new CommandRequest(), UnitOptions.None);
                // With no channel nothing is loaded on attach; a broken cache file is reported and
                // the symbols are read from the file itself.
                Assert.Empty(messages);
                // This first handle triggers the load, and with it the cache error. Execute also
                // asks for the reader.
                using (var first = unit.AcquireHandle(ConnectionFlags2.Execute))
                {
                    Assert.Equal("failed to load " + cacheFile, Assert.Single(messages));
                    Assert.Null(first.Output.ExtraRanges);
                    Assert.True(Monitor.IsEntered(first.Context));
                    bool lockedElsewhere = true;
                    // Monitor is re-entrant, so only a second thread can show that the lock is
                    // really held. TryEnter fails there while the handle lives.
                    var t = new Thread(() => lockedElsewhere = !Monitor.TryEnter(first.Context));
                    t.Start();
                    t.Join();
                    Assert.True(lockedElsewhere);

                    // A second handle asked for no flags and shares the symbols already loaded
                    // instead of reading them again.
                    using (var second = unit.AcquireHandle())
                        Assert.Same(first.Output, second.Output);
                    // Disposing inside the using releases the lock early. The using then disposes
                    // the handle a second time, which the test requires to pass without error.
                    first.Dispose();
                    Assert.False(Monitor.IsEntered(first.Context));
                }

                // Activation loads every unit fully; the cache file of a partial load does not
                // serve it.
                cache.ApplyActivation(true);
                // One more critical message comes with the full load.
                Assert.Equal(2, messages.Count);
                using (var full = unit.AcquireHandle(ConnectionFlags2.Write))
                    Assert.NotNull(full.Output.ExtraRanges);
            }
            // A new cache on the same files gives no further critical message, so the cache file
            // now at that path loads without error.
            using (var cache = new BuildCache(sink))
            {
                var unit = (BuildCache.TrackedUnit)cache.BeginUnit(new FileSource { Url = _binary, Checksum = _binary + ".cache" }, new CommandRequest(), UnitOptions.None);
                using (var full = unit.AcquireHandle(ConnectionFlags2.Write))
                    Assert.NotNull(full.Output.ExtraRanges);
                Assert.Equal(2, messages.Count);
            }
        }
        [Fact]
        public void AnObjectFileLoadedAtRunTimeComesBackFromItsCacheWithItsSectionAddresses()
        {
            string obj = _binary + ".o";
            // -c compiles without linking, so the object's sections have no placed addresses yet.
            using (var gcc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("gcc", "-g -c -o \"" + obj + "\" \"" + _binary + ".c\"") { UseShellExecute = false }))
                gcc.WaitForExit();
            var source = new FileSource { Url = obj, Checksum = obj + ".cache" };
            ulong main;
            using (var cache = new BuildCache(new DiagnosticSink()))
            using (var handle = ((BuildCache.TrackedUnit)cache.BeginUnit(source, new CommandRequest(), UnitOptions.None)).AcquireHandle(ConnectionFlags2.Write))
                main = handle.Output.FindEntry("main").Address;

            // A module loaded at run time names where its sections went; the cached symbols and the
            // reader opened next to them both take those addresses.
            var loaded = new CommandRequest { SectionAddresses = new[] { new NamedAddress(".text", 0x1000) } };
            using (var cache = new BuildCache(new DiagnosticSink()))
            using (var handle = ((BuildCache.TrackedUnit)cache.BeginUnit(source, loaded, UnitOptions.None)).AcquireHandle(ConnectionFlags2.Write | ConnectionFlags2.Execute))
            {
                // main moves by the 0x1000 given for .text; for example, main at 0x14 in .text
                // would now be found at 0x1014.
                Assert.Equal(main + 0x1000, handle.Output.FindEntry("main").Address);
                // Execute also opened the reader, whose .text section reports the placed address.
                Assert.Equal(0x1000UL, handle.Context.FindSection(".text").Address);
            }
        }

        [Fact]
        public void TheDebugInfoOfAnObjectFileIsReadWhereItsSectionsWerePlaced()
        {
            string obj = _binary + ".o";
            using (var gcc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("gcc", "-g -c -o \"" + obj + "\" \"" + _binary + ".c\"") { UseShellExecute = false }))
                gcc.WaitForExit();
            ulong main;
            // main's address read straight from the object, with no placement, is its offset to
            // which 0x1000 is added.
            using (var reader = new DwarfReader(obj))
                main = System.Linq.Enumerable.First(reader.ReadSymbols(ReadOptions.Default), s => s.Name == "main").Address;

            // The references of its debug sections are relocations against the sections.
            var loaded = new CommandRequest { SectionAddresses = new[] { new NamedAddress(".text", 0x1000) } };
            using (var cache = new BuildCache(new DiagnosticSink()))
            using (var handle = ((BuildCache.TrackedUnit)cache.BeginUnit(new FileSource { Url = obj }, loaded, UnitOptions.None)).AcquireHandle(ConnectionFlags2.Write))
                Assert.Equal("main", handle.Output.FindEntryForAddress(0x1000 + main + 1).Name);
        }

        [Fact]
        public void TrackedUnitsReloadOnceTheirFileChanged()
        {
            using (var cache = new BuildCache(new DiagnosticSink()))
            {
                // TrackChanges makes the unit compare its file's timestamp again when a handle is
                // taken.
                var unit = (BuildCache.TrackedUnit)cache.BeginUnit(new FileSource { Url = _binary }, new CommandRequest(), UnitOptions.TrackChanges);
                using (var handle = unit.AcquireHandle())
                    Assert.Equal("add", handle.Output.FindEntry("add").Name);

                string dir = Path.GetDirectoryName(_binary), other = Path.Combine(dir, "q");
                File.WriteAllText(other + ".c", "int sub(int a, int b) { return a - b; }\nint main(void) { return sub(3, 2); }\n");
                using (var gcc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("gcc", "-g -o \"" + other + "\" \"" + other + ".c\"") { UseShellExecute = false }))
                    gcc.WaitForExit();
                // Program q, which has sub instead of add, replaces the tracked file in place.
                File.Copy(other, _binary, true);
                // A timestamp a minute ahead surely differs from the one seen at the first load.
                File.SetLastWriteTime(_binary, DateTime.Now.AddMinutes(1));

                // The timestamp is looked at again only after a second has passed.
                Thread.Sleep(1100);
                using (var handle = unit.AcquireHandle())
                {
                    Assert.Equal("sub", handle.Output.FindEntry("sub").Name);
                    // add is gone: FindEntry then returns an entry whose Name is null, not null
                    // itself.
                    Assert.Null(handle.Output.FindEntry("add").Name);
                }
            }
        }
    }
}
