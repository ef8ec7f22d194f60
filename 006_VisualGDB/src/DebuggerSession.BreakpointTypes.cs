/*
 * Models debugger breakpoints and keeps several caches that the debugger session uses. Breakpoint3
 * holds one breakpoint: its number, its requested location, its resolved addresses and a hit count
 * kept as a base plus an offset. ApplyToDebugger and SyncHitCount turn its condition and ignore
 * settings into MI commands. BreakpointLocation builds the insert or watch command, and
 * BreakpointSlots creates and deletes function breakpoints so they match a wanted set of names.
 * StackFrameCache keeps an address-ordered window of source-line instructions and grows it when a
 * request falls within 100 of either end. SignalManager queues signal-handling changes under a
 * lock and applies them when the session raises CommandIntercepted.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public partial class DebuggerSession : GdbSessionBase
{
    public partial class BreakpointManager
    {
        /// <summary>
        /// Backs the public Breakpoint2 view. It adds a settable number, a hit count split into a
        /// base and an offset, and the condition and ignore settings that ApplyToDebugger sends to
        /// the debugger.
        /// </summary>
        private class Breakpoint3 : DebuggerSession.BreakpointManager.Breakpoint2
        {
            private DebuggerSession.BreakpointManager.StepMode mode;

            private int number;

            private readonly bool isHardware;

            private object userData;

            private IBreakpointOwner owner;

            /// <summary>
            /// Count of hits as this object knows it: IncrementHitCount raises it, SetHitCount sets
            /// it, and SyncHitCount can overwrite it with the debugger's own "times" value.
            /// </summary>
            private int baseHitCount;

            /// <summary>
            /// Adjustment made through the HitCount setter, kept apart so that later base updates
            /// still show. Example: base 5, HitCount set to 2 gives offset -3; after one more hit
            /// the base is 6 and HitCount reads 3.
            /// </summary>
            private int hitOffset;

            private bool enabled;

            private readonly string locationText;

            private DebuggerSession.BreakpointManager.BreakpointLocation location;

            private DebuggerSession.BreakpointManager.BreakpointLocation2[] locations;

            /// <summary>
            /// Acts only when hasCondition is also true; NeedsSync and ApplyToDebugger both test
            /// the two fields together.
            /// </summary>
            public string condition;

            public bool hasCondition;

            /// <summary>
            /// Copied from the location's IsTemporary flag by the constructor.
            /// </summary>
            public bool isTemporary;

            /// <summary>
            /// Set by SetHitCount, after which IncrementHitCount no longer counts. SyncHitCount can
            /// still replace the base with the debugger's value.
            /// </summary>
            private bool hitCountFrozen;

            /// <summary>
            /// Target count whose meaning depends on ignoreMode; SyncHitCount turns the two into a
            /// skip count.
            /// </summary>
            public int ignoreCount;

            public DebuggerSession.BreakpointManager.IgnoreMode ignoreMode;

            /// <summary>
            /// While true, the breakpoint reports fallbackEnabled as its active state and hides its
            /// resolved locations.
            /// </summary>
            public bool isLoading;

            public bool fallbackEnabled;

            public DebuggerSession.BreakpointManager.StepMode Mode
            {
                get
                {
                    return this.mode;
                }
                set
                {
                    this.mode = value;
                }
            }

            public int Number
            {
                get
                {
                    return this.number;
                }
                set
                {
                    this.number = value;
                }
            }

            public bool IsHardware
            {
                get
                {
                    return this.isHardware;
                }
            }

            public object UserData
            {
                get
                {
                    return this.userData;
                }
                set
                {
                    this.userData = value;
                }
            }

            public IBreakpointOwner Owner
            {
                get
                {
                    return this.owner;
                }
                set
                {
                    this.owner = value;
                }
            }

            /// <summary>
            /// The visible count is base plus offset. Setting it only recomputes the offset, so the
            /// base tracked from the debugger is left untouched.
            /// </summary>
            public int HitCount
            {
                get
                {
                    return this.baseHitCount + this.hitOffset;
                }
                set
                {
                    this.hitOffset = value - this.baseHitCount;
                }
            }

            /// <summary>
            /// Reads fallbackEnabled while loading and the real enabled flag otherwise.
            /// </summary>
            public bool IsActive
            {
                get
                {
                    if (!this.isLoading)
                    {
                        return this.IsEnabled;
                    }

                    return this.fallbackEnabled;
                }
            }

            public bool IsEnabled
            {
                get
                {
                    return this.enabled;
                }
                set
                {
                    this.enabled = value;
                }
            }

            public string LocationText
            {
                get
                {
                    return this.locationText;
                }
            }

            public DebuggerSession.BreakpointManager.BreakpointLocation Location
            {
                get
                {
                    return this.location;
                }
                set
                {
                    this.location = value;
                }
            }

            /// <summary>
            /// Returns null while loading even if addresses are stored, so HasLocations and
            /// MatchesAddress treat a loading breakpoint as unresolved. ResolvedLocations returns
            /// the stored array in every state.
            /// </summary>
            public DebuggerSession.BreakpointManager.BreakpointLocation2[] Locations
            {
                get
                {
                    if (!this.isLoading)
                    {
                        return this.ResolvedLocations;
                    }

                    return null;
                }
            }

            public DebuggerSession.BreakpointManager.BreakpointLocation2[] ResolvedLocations
            {
                get
                {
                    return this.locations;
                }
                private set
                {
                    this.locations = value;
                }
            }

            public bool HasLocations
            {
                get
                {
                    return this.Locations != null;
                }
            }

            /// <summary>
            /// True when ApplyToDebugger has work to do: an active condition, or an ignore mode
            /// other than Zero.
            /// </summary>
            public bool NeedsSync
            {
                get
                {
                    return this.condition != null && this.hasCondition ||
                           this.ignoreMode != DebuggerSession.BreakpointManager.IgnoreMode.Zero;
                }
            }

            /// <summary>
            /// Takes isTemporary from the location. IsEnabled stays false and Owner stays null
            /// until set from outside.
            /// </summary>
            public Breakpoint3(int number, DebuggerSession.BreakpointManager.BreakpointLocation2[] locations,
                DebuggerSession.BreakpointManager.BreakpointLocation location, string locationText)
            {
                this.ResolvedLocations = locations;
                this.Location = location;
                this.Number = number;
                this.isTemporary = location.IsTemporary;
                this.locationText = locationText;
            }

            /// <summary>
            /// Matches only an enabled breakpoint that is not loading and has a resolved location
            /// at exactly this address. A null location list or no equal address gives false.
            /// </summary>
            public bool MatchesAddress(ulong address)
            {
                if (!this.IsEnabled)
                {
                    return false;
                }

                DebuggerSession.BreakpointManager.BreakpointLocation2[] current = this.Locations;
                if (current == null)
                {
                    return false;
                }

                foreach (DebuggerSession.BreakpointManager.BreakpointLocation2 entry in current)
                {
                    if (entry.Address == address)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Counts a hit unless SetHitCount has frozen the base.
            /// </summary>
            public void IncrementHitCount()
            {
                if (!this.hitCountFrozen)
                {
                    this.baseHitCount++;
                }
            }

            /// <summary>
            /// Freezing comes first, so later IncrementHitCount calls cannot add to the value given
            /// here.
            /// </summary>
            public void SetHitCount(int count)
            {
                this.hitCountFrozen = true;
                this.baseHitCount = count;
            }

            /// <summary>
            /// Sends the condition and then the skip count for this breakpoint number. A failure in
            /// the condition step logs an error and returns before the skip count is synced.
            /// </summary>
            public void ApplyToDebugger(DebuggerSession session, CommandScope scope)
            {
                if (this.condition != null && this.hasCondition)
                {
                    // Evaluates the expression now; its current value becomes the baseline for the
                    // condition sent below. A null result stops the whole method.
                    string initialValue = session.EvaluateExpression(this.condition, -1, -1, true);
                    if (initialValue == null)
                    {
                        session.LogError(DebuggerSession.GlobalPrefix +
                                         " was unable to evaluate the breakpoint condition expression.");
                        return;
                    }

                    // Turns the condition into "stop when the value differs from now". Example:
                    // condition "x" whose current value is "3" is sent as "(x) != 3".
                    string changeCondition = string.Format("({0}) != {1}", this.condition, initialValue);
                    MiResultParser.MiRecord record = session.ParseCommandResult(
                        session.ExecuteCommand("-break-condition {0} {1}", new object[] { this.Number, changeCondition }),
                        true, false);
                    // Anything other than a "done" payload, or a result that cannot be parsed,
                    // counts as failure.
                    if (record == null || record.Payload != "done")
                    {
                        session.LogError(DebuggerSession.GlobalPrefix +
                                         " was unable to update the breakpoint condition.");
                        return;
                    }
                }

                // The Zero mode needs no skip count, so only the other modes call SyncHitCount.
                if (this.ignoreMode != DebuggerSession.BreakpointManager.IgnoreMode.Zero)
                {
                    this.SyncHitCount(session);
                }
            }

            /// <summary>
            /// Exchanges only the numbers and the resolved location arrays. Condition, hit counts,
            /// enabled state and the requested location stay with each object.
            /// </summary>
            public void SwapIdentity(DebuggerSession.BreakpointManager.Breakpoint3 other)
            {
                int otherNumber = other.Number;
                other.Number = this.Number;
                this.Number = otherNumber;
                DebuggerSession.BreakpointManager.BreakpointLocation2[] otherLocations = other.ResolvedLocations;
                other.ResolvedLocations = this.ResolvedLocations;
                this.ResolvedLocations = otherLocations;
            }

            /// <summary>
            /// Replaces the resolved locations and reports whether the set of addresses changed.
            /// Entries already known by address are copied into newLocations in place, so their
            /// existing objects carry over. Example: old [A,B], new [B,C] keeps the old B object,
            /// finds C unknown and returns true. Old [A,B], new [B,A] returns false even though the
            /// order differs.
            /// </summary>
            public bool UpdateLocations(DebuggerSession.BreakpointManager.BreakpointLocation2[] newLocations)
            {
                // Null on both sides means nothing changed.
                if (newLocations == null && this.ResolvedLocations == null)
                {
                    return false;
                }

                // Going from resolved to unresolved, or the reverse, always counts as a change.
                if (newLocations == null || this.ResolvedLocations == null)
                {
                    this.ResolvedLocations = newLocations;
                    return true;
                }

                // Single-address case: a change means only a different address, and the old object
                // is not reused when the address is the same.
                if (newLocations.Length == 1 && this.ResolvedLocations.Length == 1)
                {
                    if (newLocations[0].Address == this.ResolvedLocations[0].Address)
                    {
                        return false;
                    }

                    this.ResolvedLocations = newLocations;
                    return true;
                }

                // Index of old entries by address. If the old array holds the same address twice,
                // the last entry wins.
                Dictionary<ulong, DebuggerSession.BreakpointManager.BreakpointLocation2> knownLocations =
                    new Dictionary<ulong, DebuggerSession.BreakpointManager.BreakpointLocation2>();
                foreach (DebuggerSession.BreakpointManager.BreakpointLocation2 entry in this.ResolvedLocations)
                {
                    knownLocations[entry.Address] = entry;
                }

                int previousLength = this.ResolvedLocations.Length;
                bool changed = false;
                for (int i = 0; i < newLocations.Length; i++)
                {
                    DebuggerSession.BreakpointManager.BreakpointLocation2 existing;
                    if (knownLocations.TryGetValue(newLocations[i].Address, out existing))
                    {
                        newLocations[i] = existing;
                    }
                    else
                    {
                        changed = true;
                    }
                }

                this.ResolvedLocations = newLocations;
                // A change in length also counts, because dropped old addresses do not show up as
                // unknown new ones. Example: old [A,B], new [A] has no unknown address but returns
                // true.
                return previousLength != newLocations.Length | changed;
            }

            /// <summary>
            /// Optionally refreshes the base hit count from the debugger. It then works out how
            /// many coming hits the debugger should pass over and sends that count with
            /// -break-after.
            /// </summary>
            internal void SyncHitCount(DebuggerSession session)
            {
                MiResultParser.MiRecord record;
                // The debugger is queried for its count only when the session's feature settings
                // say breakpoint notifications are unreliable; otherwise the local count is used
                // as it stands.
                if (!session.Settings.Features.ReliableBreakpointNotifications)
                {
                    record = session.ParseCommandResult(
                        session.ExecuteCommand("-break-info {0}", new object[] { this.Number }), true, false);
                    if (record != null)
                    {
                        IEnumerable rows = null;
                        // Two reply layouts are accepted: a list under BreakpointTable.body, or,
                        // when there is no body, a BreakpointTable tuple whose ordered pairs are
                        // taken as the rows.
                        MiResultParser.MiValue table = record.GetResult("BreakpointTable.body");
                        if (table is MiResultParser.MiList)
                        {
                            rows = (table as MiResultParser.MiList).Items;
                        }
                        else if (table == null)
                        {
                            table = record.GetResult("BreakpointTable");
                            if (table is MiResultParser.MiTuple)
                            {
                                rows = (table as MiResultParser.MiTuple).OrderedPairs;
                            }
                        }

                        if (rows != null)
                        {
                            foreach (object row in rows)
                            {
                                MiResultParser.MiTuple tuple;
                                // A row may be a named value that wraps a tuple, or a bare tuple.
                                if (!(row is MiResultParser.MiNamedValue))
                                {
                                    tuple = row as MiResultParser.MiTuple;
                                }
                                else
                                {
                                    tuple = (row as MiResultParser.MiNamedValue).Value as MiResultParser.MiTuple;
                                }

                                if (tuple != null)
                                {
                                    // Only the first tuple row is read. A missing "times" field
                                    // leaves the base count as it was.
                                    int times = tuple.GetIntOrDefault("times", -1);
                                    if (times != -1)
                                    {
                                        this.baseHitCount = times;
                                    }

                                    break;
                                }
                            }
                        }
                    }
                }

                // skipCount is the number of further hits the debugger passes before it stops
                // again; the default of 0 stops on the next hit.
                int hitCount = this.HitCount;
                int skipCount = 0;
                switch (this.ignoreMode)
                {
                    // Stops only at hit number ignoreCount. Example: target 5 at count 2 gives
                    // 5-2-1 = 2, so hits 3 and 4 pass and hit 5 stops. At or past the target the
                    // skip is int.MaxValue, so the breakpoint in effect does not stop again.
                    case DebuggerSession.BreakpointManager.IgnoreMode.Exact:
                        if (this.ignoreCount > hitCount)
                        {
                            skipCount = this.ignoreCount - hitCount - 1;
                        }
                        else
                        {
                            skipCount = int.MaxValue;
                        }

                        break;
                    // Same count as Exact before the target, but floored at 0, so every hit at or
                    // past the target stops. Example: target 5 at count 7 gives max(0, -3) = 0.
                    case DebuggerSession.BreakpointManager.IgnoreMode.Minimum:
                        skipCount = Math.Max(0, this.ignoreCount - hitCount - 1);
                        break;
                    case DebuggerSession.BreakpointManager.IgnoreMode.Zero:
                        skipCount = 0;
                        break;
                    // Stops on each multiple of ignoreCount. Example: every 3rd hit at count 4:
                    // next multiple (4/3+1)*3 = 6, skip 6-4-1 = 1, so hit 5 passes and hit 6
                    // stops. With ignoreCount 0 or less the skip stays 0.
                    case DebuggerSession.BreakpointManager.IgnoreMode.Multiple:
                        if (this.ignoreCount > 0)
                        {
                            skipCount = (hitCount / this.ignoreCount + 1) * this.ignoreCount - hitCount - 1;
                        }

                        break;
                }

                // A failure here is only logged; the local counts are left as they are.
                record = session.ParseCommandResult(
                    session.ExecuteCommand("-break-after {0} {1}", new object[] { this.Number, skipCount }), true, false);
                if (record == null || record.Payload != "done")
                {
                    session.LogError(DebuggerSession.GlobalPrefix + " was unable to update the breakpoint skip count.");
                }
            }
        }

        /// <summary>
        /// A requested location as the user gave it. Position holds the line number for FileLine
        /// and the address for Address, and is 0 for Function. Expression holds the function name
        /// or the watch expression.
        /// </summary>
        public struct BreakpointLocation
        {
            public bool IsPending;

            public bool IsHardware;

            public bool IsTemporary;

            public string FileName;

            public ulong Position;

            public DebuggerSession.BreakpointManager.BreakpointKind Kind;

            public string Expression;

            public bool IsResolved;

            /// <summary>
            /// Covers the read, write and access watch kinds; every other kind is a code or address
            /// breakpoint.
            /// </summary>
            public bool IsWatchpoint
            {
                get
                {
                    return this.Kind == DebuggerSession.BreakpointManager.BreakpointKind.ReadWatchpoint ||
                           this.Kind == DebuggerSession.BreakpointManager.BreakpointKind.WriteWatchpoint ||
                           this.Kind == DebuggerSession.BreakpointManager.BreakpointKind.AccessWatchpoint;
                }
            }

            /// <summary>
            /// All three constructors start pending, software, non-temporary and unresolved; the
            /// flags are changed through the public fields afterwards.
            /// </summary>
            public BreakpointLocation(string fileName, int line)
            {
                this.IsPending = true;
                this.IsHardware = false;
                this.IsTemporary = false;
                this.FileName = fileName;
                this.Position = (ulong)line;
                this.Kind = DebuggerSession.BreakpointManager.BreakpointKind.FileLine;
                this.Expression = null;
                this.IsResolved = false;
            }

            public BreakpointLocation(string function)
            {
                this.IsPending = true;
                this.IsHardware = false;
                this.IsTemporary = false;
                this.Kind = DebuggerSession.BreakpointManager.BreakpointKind.Function;
                this.Expression = function;
                this.FileName = null;
                this.Position = 0ul;
                this.IsResolved = false;
            }

            public BreakpointLocation(ulong address)
            {
                this.IsPending = true;
                this.IsHardware = false;
                this.IsTemporary = false;
                this.Kind = DebuggerSession.BreakpointManager.BreakpointKind.Address;
                this.Expression = null;
                this.Position = address;
                this.FileName = null;
                this.IsResolved = false;
            }

            public string CommandText
            {
                get
                {
                    string flags = "";
                    if (this.IsHardware)
                    {
                        flags += " -h";
                    }

                    if (this.IsPending)
                    {
                        flags += " -f";
                    }

                    if (this.IsTemporary)
                    {
                        flags += " -t";
                    }

                    switch (this.Kind)
                    {
                        case DebuggerSession.BreakpointManager.BreakpointKind.FileLine:
                            return string.Format("-break-insert{0} {1}:{2}", flags, this.FileName, this.Position);
                        // The watch forms ignore all three flags: -r selects read, -a selects
                        // access, and no option means write.
                        case DebuggerSession.BreakpointManager.BreakpointKind.ReadWatchpoint:
                            return "-break-watch -r " + this.Expression;
                        case DebuggerSession.BreakpointManager.BreakpointKind.WriteWatchpoint:
                            return "-break-watch " + this.Expression;
                        case DebuggerSession.BreakpointManager.BreakpointKind.AccessWatchpoint:
                            return "-break-watch -a " + this.Expression;
                        // Catchpoints and any kind not listed throw rather than return a command.
                        case DebuggerSession.BreakpointManager.BreakpointKind.Catchpoint:
                            throw new Exception("Attempting to create a catchpoint via generic breakpoint API");
                        case DebuggerSession.BreakpointManager.BreakpointKind.Function:
                            return "-break-insert" + flags + " " + this.Expression;
                        case DebuggerSession.BreakpointManager.BreakpointKind.Address:
                            return string.Format("-break-insert{0} *0x{1:x}", flags, this.Position);
                        default:
                            throw new Exception("Unsupported breakpoint type");
                    }
                }
            }
        }

        public class BreakpointEventArgs : System.EventArgs
        {
            public DebuggerSession.BreakpointManager.BreakpointChangeKind ChangeKind;

            public DebuggerSession.BreakpointManager.Breakpoint2 Breakpoint;
        }

        /// <summary>
        /// One catchpoint request for C++ exceptions. Request gives "throw", "rethrow" or "catch",
        /// followed by a space and Argument when Argument is not empty. Example: Catch with
        /// "std::bad_alloc" gives "catch std::bad_alloc". An unlisted type gives an empty string
        /// and drops the argument.
        /// </summary>
        public struct CXXCatchpoint
        {
            public DebuggerSession.BreakpointManager.CXXCatchpoint.CatchpointType Type;

            public string Argument;

            public string Request
            {
                get
                {
                    DebuggerSession.BreakpointManager.CXXCatchpoint.CatchpointType ae = this.Type;
                    string result;
                    switch (ae)
                    {
                        case DebuggerSession.BreakpointManager.CXXCatchpoint.CatchpointType.Throw:
                            result = "throw";
                            break;
                        case DebuggerSession.BreakpointManager.CXXCatchpoint.CatchpointType.Rethrow:
                            result = "rethrow";
                            break;
                        case DebuggerSession.BreakpointManager.CXXCatchpoint.CatchpointType.Catch:
                            result = "catch";
                            break;
                        default:
                            return "";
                    }

                    if (!string.IsNullOrEmpty(this.Argument))
                    {
                        result = result + " " + this.Argument;
                    }

                    return result;
                }
            }

            public enum CatchpointType
            {
                Throw = 0,

                Rethrow = 1,

                Catch = 2,
            }
        }

        /// <summary>
        /// Holds function breakpoints owned by the manager through named slots and a name-keyed
        /// map. The helpers below create or delete them so they match what is wanted.
        /// </summary>
        private struct BreakpointSlots
        {
            public DebuggerSession.BreakpointManager.Breakpoint3 PrimaryBreakpoint;

            public DebuggerSession.BreakpointManager.Breakpoint3 SecondaryBreakpoint;

            public DebuggerSession.BreakpointManager.Breakpoint3 FallbackBreakpoint;

            public Dictionary<string, DebuggerSession.BreakpointManager.Breakpoint3> ByName;

            /// <summary>
            /// Creates the breakpoint only when it is wanted and the slot is empty, and deletes it
            /// when it is not wanted. An occupied slot that is still wanted is kept as is, even if
            /// function names a different function.
            /// </summary>
            public void UpdateSlot(DebuggerSession.BreakpointManager manager,
                ref DebuggerSession.BreakpointManager.Breakpoint3 slot, bool wanted, string function)
            {
                if (wanted)
                {
                    if (slot == null)
                    {
                        slot = manager.CreateFunctionBreakpoint(function);
                    }
                }
                else if (slot != null)
                {
                    manager.DeleteBreakpoint(slot);
                    slot = null;
                }
            }

            /// <summary>
            /// Brings the map in line with names: names already mapped keep their breakpoint, new
            /// names get one created, and mapped names no longer listed are deleted. A null names
            /// list deletes every entry and sets the map to null.
            /// </summary>
            public void UpdateSlotsByName(DebuggerSession.BreakpointManager manager,
                ref Dictionary<string, DebuggerSession.BreakpointManager.Breakpoint3> slots,
                IEnumerable<string> names)
            {
                if (names == null)
                {
                    if (slots != null)
                    {
                        foreach (KeyValuePair<string, DebuggerSession.BreakpointManager.Breakpoint3> pair in slots)
                        {
                            manager.DeleteBreakpoint(pair.Value);
                        }
                    }

                    slots = null;
                    return;
                }

                Dictionary<string, DebuggerSession.BreakpointManager.Breakpoint3> updated =
                    new Dictionary<string, DebuggerSession.BreakpointManager.Breakpoint3>();
                foreach (string name in names)
                {
                    DebuggerSession.BreakpointManager.Breakpoint3 breakpoint;
                    if (slots != null && slots.TryGetValue(name, out breakpoint))
                    {
                        // Taking kept entries out of the old map leaves behind exactly the
                        // breakpoints that must be deleted below.
                        slots.Remove(name);
                    }
                    else
                    {
                        breakpoint = manager.CreateFunctionBreakpoint(name);
                    }

                    // A creation that returns null is not stored, so that name is tried again on
                    // the next call.
                    if (breakpoint != null)
                    {
                        updated[name] = breakpoint;
                    }
                }

                if (slots != null)
                {
                    foreach (KeyValuePair<string, DebuggerSession.BreakpointManager.Breakpoint3> pair in slots)
                    {
                        manager.DeleteBreakpoint(pair.Value);
                    }
                }

                // An empty result is stored as null, the same as when names was null.
                if (updated.Count == 0)
                {
                    updated = null;
                }

                slots = updated;
            }
        }

        public struct CatchpointSummary
        {
            public bool Exec;

            public bool Fork;

            public bool Vfork;

            public List<string> Syscalls;

            public List<DebuggerSession.BreakpointManager.CXXCatchpoint> CXXCatchpoints;
        }

        /// <summary>
        /// Read-mostly view of a breakpoint; Number has no setter here, although the concrete type
        /// has one.
        /// </summary>
        public interface Breakpoint2
        {
            DebuggerSession.BreakpointManager.StepMode Mode
            {
                get;
                set;
            }

            int Number
            {
                get;
            }

            bool IsHardware
            {
                get;
            }

            object UserData
            {
                get;
                set;
            }

            IBreakpointOwner Owner
            {
                get;
                set;
            }

            int HitCount
            {
                get;
                set;
            }

            bool IsActive
            {
                get;
            }

            string LocationText
            {
                get;
            }

            DebuggerSession.BreakpointManager.BreakpointLocation Location
            {
                get;
            }

            DebuggerSession.BreakpointManager.BreakpointLocation2[] Locations
            {
                get;
            }

            bool HasLocations
            {
                get;
            }
        }

        public enum BreakpointChangeKind
        {
            Added = 0,

            Removed = 1,

            Changed = 2,
        }

        public delegate void BreakpointsChangedHandler(List<DebuggerSession.BreakpointManager.Breakpoint2> breakpoints,
            CommandScope scope, bool refreshed);

        public enum BreakpointKind
        {
            FileLine = 0,

            ReadWatchpoint = 1,

            WriteWatchpoint = 2,

            AccessWatchpoint = 3,

            Catchpoint = 4,

            Function = 5,

            Address = 6,
        }

        /// <summary>
        /// How ignoreCount is read: Zero stops on every hit, Exact only at the target hit, Minimum
        /// at and after it, and Multiple at each multiple of it (see SyncHitCount).
        /// </summary>
        public enum IgnoreMode
        {
            Zero = 0,

            Exact = 1,

            Minimum = 2,

            Multiple = 3,
        }

        public enum StepMode
        {
            None = 0,

            Step = 1,

            StepInstruction = 2,

            Finish = 3,
        }
    }

    /// <summary>
    /// Cache with a single entry keyed by file, line and column. Each Store replaces the previous
    /// entry.
    /// </summary>
    public class BreakpointCache
    {
        private DebuggerSession.BreakpointCache.CachedEntry entry;

        private struct CachedEntry
        {
            public string File;

            public int Line;

            public int Column;

            public string Value;
        }

        public bool TryGet(string file, int line, int column, out string value)
        {
            // A null value never counts as a hit, so after Clear, or after storing null, every
            // lookup misses.
            if (file == this.entry.File && line == this.entry.Line && column == this.entry.Column &&
                this.entry.Value != null)
            {
                value = this.entry.Value;
                return true;
            }

            value = null;
            return false;
        }

        public void Store(string file, int line, int column, string value)
        {
            this.entry = new DebuggerSession.BreakpointCache.CachedEntry
            {
                File = file,
                Line = line,
                Column = column,
                Value = value
            };
        }

        public void Clear()
        {
            this.entry = default(DebuggerSession.BreakpointCache.CachedEntry);
        }
    }

    protected class BreakpointRequest2
    {
        public bool IsEnabled;

        public string Condition;

        public string Function;

        public ulong? Address;

        public ulong? EndAddress;

        public bool IsPending;

        public string File;

        public MiSession.Symbol Position;
    }

    public class DisassembledInstruction
    {
        public ulong Address;

        public byte[] Opcodes;

        public string Module;

        public string File;

        public string Function;

        public string Arguments;

        public int Level;

        public override string ToString()
        {
            return string.Format("0x{0:X}: {1}", this.Address, this.Function);
        }
    }

    public class DisassemblyLine
    {
        public string File;

        public int Line;

        public ulong Address;

        public int InstructionCount;

        /// <summary>
        /// An entry with no instructions prints only file:line. Otherwise it prints the address
        /// too, for example "0x1A0: a.c:12 [3 insns]".
        /// </summary>
        public override string ToString()
        {
            if (this.InstructionCount == 0)
            {
                return string.Format("{0}:{1}", this.File, this.Line);
            }

            return
                string.Format("0x{0:X}: {1}:{2} [{3} insns]", new object[]
                {
                    this.Address, this.File, this.Line, this.InstructionCount
                });
        }
    }

    /// <summary>
    /// Keeps one window of source-line instructions from GetSourceLines, treated as ascending by
    /// address. It grows that window instead of reloading when nearby addresses are requested, and
    /// caches disassembly for each function.
    /// </summary>
    public class StackFrameCache
    {
        private DebuggerSession debugger;

        private List<DebuggerSession.DisassembledInstruction> frames =
            new List<DebuggerSession.DisassembledInstruction>();

        /// <summary>
        /// Largest address distance beyond either end of the window that is still filled by
        /// extending; anything farther away discards the window and reloads.
        /// </summary>
        private const int MaxGap = 100;

        private Dictionary<string, DebuggerSession.StackFrameCache.FunctionRange> functionRanges =
            new Dictionary<string, DebuggerSession.StackFrameCache.FunctionRange>();

        internal StackFrameCache(DebuggerSession debugger)
        {
            this.debugger = debugger;
        }

        /// <summary>
        /// Clears before loading, so a failed load leaves the cache empty and the next GetFrames
        /// starts over.
        /// </summary>
        private void LoadFrames(ulong address, int count)
        {
            this.frames.Clear();
            DebuggerSession.DisassembledInstruction[] loaded = this.debugger.GetSourceLines(address, count);
            if (loaded == null)
            {
                return;
            }

            this.frames.AddRange(loaded);
        }

        /// <summary>
        /// Asks for count+1 entries from the current last address, because the first returned entry
        /// repeats that last entry; the old copy is removed before appending. Fewer than 2 returned
        /// entries means nothing beyond the known end, so false is returned and the loops in
        /// GetFrames stop.
        /// </summary>
        private bool ExtendFrames(int count)
        {
            DebuggerSession.DisassembledInstruction[] loaded =
                this.debugger.GetSourceLines(this.frames[this.frames.Count - 1].Address, count + 1);
            if (loaded == null)
            {
                return false;
            }

            this.frames.RemoveAt(this.frames.Count - 1);
            this.frames.AddRange(loaded);
            if (loaded.Length < 2)
            {
                return false;
            }

            return true;
        }

        private int FindExactIndex(ulong address)
        {
            return this.frames.FindIndex(frame => frame.Address == address);
        }

        /// <summary>
        /// An address that is not exactly an entry replaces the whole window with a fresh load from
        /// that address. Otherwise the window is extended only by the number of entries still
        /// missing.
        /// </summary>
        private bool EnsureFramesFrom(ulong address, int count)
        {
            int index = this.FindExactIndex(address);
            if (index == -1)
            {
                this.LoadFrames(address, count);
                return true;
            }

            int available = this.frames.Count - index;
            return available >= count || this.ExtendFrames(count - available);
        }

        /// <summary>
        /// Returns up to count entries starting at the first entry at or after address. It first
        /// picks one of four cases: inside the window, just after it, just before it, or far away.
        /// </summary>
        public DebuggerSession.DisassembledInstruction[] GetFrames(ulong address, int count)
        {
            if (this.frames.Count == 0)
            {
                this.LoadFrames(address, count);
            }
            else
            {
                ulong first = this.frames[0].Address;
                ulong last = this.frames[this.frames.Count - 1].Address;
                // The upper bound is strict, so an address equal to the last entry goes to the
                // forward-extension case.
                if (address >= first && address < last)
                {
                    if (!this.EnsureFramesFrom(address, count))
                    {
                        return null;
                    }
                }
                else if (address >= last && address - last <= MaxGap)
                {
                    // The address is at or past the last entry and within MaxGap. Extension
                    // repeats until the address is an exact entry with count entries from it
                    // onward, and stops early only when ExtendFrames fails or makes no progress.
                    while (true)
                    {
                        int index = this.FindExactIndex(address);
                        // While the address has not been reached, ask for count+50 entries, and
                        // never fewer than 10. Example: count 20 with the address missing extends
                        // by 70; once it is found with 15 entries available, by max(5, 10) = 10.
                        int needed = count + 50;
                        if (index != -1)
                        {
                            int available = this.frames.Count - index;
                            if (available >= count)
                            {
                                break;
                            }

                            needed = count - available;
                        }

                        if (!this.ExtendFrames(Math.Max(needed, 10)))
                        {
                            return null;
                        }
                    }
                }
                else if (address < first && first - address <= MaxGap)
                {
                    // The address is before the first entry and within MaxGap. Chunks of 50 are
                    // loaded forward from the address until they reach the window's first address.
                    // Each further chunk starts at the previous chunk's last entry, which is
                    // dropped first so it is not held twice.
                    List<DebuggerSession.DisassembledInstruction> prefix =
                        new List<DebuggerSession.DisassembledInstruction>();
                    while (prefix.Count == 0 || prefix[prefix.Count - 1].Address < first)
                    {
                        ulong start = prefix.Count != 0 ? prefix[prefix.Count - 1].Address : address;
                        DebuggerSession.DisassembledInstruction[] loaded = this.debugger.GetSourceLines(start, 50);
                        if (loaded == null)
                        {
                            return null;
                        }

                        if (prefix.Count != 0)
                        {
                            prefix.RemoveAt(prefix.Count - 1);
                        }

                        prefix.AddRange(loaded);
                        if (loaded.Length < 2)
                        {
                            return null;
                        }
                    }

                    // Entries at or past the old first address are already in the window, so they
                    // are cut before the prefix is inserted.
                    int overlap = prefix.FindIndex(frame => frame.Address >= first);
                    if (overlap != -1)
                    {
                        prefix.RemoveRange(overlap, prefix.Count - overlap);
                    }

                    this.frames.InsertRange(0, prefix);
                    if (!this.EnsureFramesFrom(address, count))
                    {
                        return null;
                    }
                }
                else
                {
                    // Too far from either end: discard and reload from the requested address.
                    this.LoadFrames(address, count);
                }
            }

            // The result may be shorter than count. Example: 10 entries with the start at index 7
            // and count 5 gives 3 entries.
            int startIndex = this.frames.FindIndex(frame => frame.Address >= address);
            if (startIndex == -1)
            {
                return null;
            }

            DebuggerSession.DisassembledInstruction[] result =
                new DebuggerSession.DisassembledInstruction[Math.Min(this.frames.Count - startIndex, count)];
            for (int n = 0; n < result.Length; n++)
            {
                result[n] = this.frames[startIndex + n];
            }

            return result;
        }

        /// <summary>
        /// Moves address back by -delta entries within the window and adds the steps taken to
        /// delta. It returns true only when delta reaches 0. Positive or zero delta, an address
        /// that is not an exact entry, or the first entry all give false with nothing changed.
        /// Example: address at index 5 with delta -8 moves to index 0 and leaves delta -3,
        /// returning false.
        /// </summary>
        public bool TryAdvance(ref ulong address, ref long delta)
        {
            if (delta >= 0L)
            {
                return false;
            }

            int index = -1;
            for (int i = 0; i < this.frames.Count; i++)
            {
                if (this.frames[i].Address >= address)
                {
                    index = i;
                    break;
                }
            }

            if (index <= 0 || this.frames[index].Address != address)
            {
                return false;
            }

            int step = Math.Min((int)(-delta), index);
            delta += (long)step;
            address = this.frames[index - step].Address;
            return delta == 0L;
        }

        /// <summary>
        /// A cached range is reused only if it covers the whole requested span. Otherwise the union
        /// of the cached and requested spans is disassembled again. Example: cached 0x100-0x200,
        /// request 0x180-0x280, reload 0x100-0x280. A failed reload returns null and leaves the
        /// older cached range in place.
        /// </summary>
        public DebuggerSession.StackFrameCache.FunctionRange GetFunctionRange(string name, ulong start, ulong end)
        {
            DebuggerSession.StackFrameCache.FunctionRange range;
            if (this.functionRanges.TryGetValue(name, out range) && range.Start3 <= start && range.End >= end)
            {
                return range;
            }

            if (range != null)
            {
                start = Math.Min(start, range.Start3);
                end = Math.Max(end, range.End);
            }

            range = this.LoadFunctionRange(name, start, end);
            if (range != null)
            {
                this.functionRanges[name] = range;
            }

            return range;
        }

        /// <summary>
        /// Groups disassembly lines: lines with no instructions gather up and are stored together
        /// with the next line that has instructions, under that line's address. Lines with no
        /// instructions at the end and nothing after them are not stored.
        /// </summary>
        private DebuggerSession.StackFrameCache.FunctionRange LoadFunctionRange(string name, ulong start, ulong end)
        {
            DebuggerSession.DisassemblyLine[] lines = this.debugger.DisassembleRange(start, end);
            if (lines == null)
            {
                return null;
            }

            DebuggerSession.StackFrameCache.FunctionRange range = new DebuggerSession.StackFrameCache.FunctionRange
            {
                Name = name,
                Start3 = start,
                End = end
            };
            var list =
                new List<DebuggerSession.DisassemblyLine>();
            for (int i = 0; i < lines.Length; i++)
            {
                DebuggerSession.DisassemblyLine line = lines[i];
                list.Add(line);
                if (line.InstructionCount != 0)
                {
                    range.LinesByAddress[line.Address] = list.ToArray();
                    list.Clear();
                }
            }

            return range;
        }

        public class FunctionRange
        {
            public ulong Start3;

            public ulong End;

            public string Name;

            public Dictionary<ulong, DebuggerSession.DisassemblyLine[]> LinesByAddress =
                new Dictionary<ulong, DebuggerSession.DisassemblyLine[]>();
        }
    }

    /// <summary>
    /// Collects signal-handling changes in pendingUpdates and sends them to the debugger in
    /// FlushPending. syncRoot guards the dictionaries, while debugger calls are made outside the
    /// lock.
    /// </summary>
    public class SignalManager
    {
        /// <summary>
        /// Comma-separated signal names. A leading '!' means the signal's default is not to stop;
        /// every other name defaults to stopping.
        /// </summary>
        public const string DefaultSignalList = "SIGHUP,SIGQUIT,SIGILL,SIGABRT,SIGEMT,SIGFPE,SIGKILL,SIGBUS,SIGSEGV,SIGSYS,SIGPIPE,!SIGALRM,SIGTERM,!SIGURG,SIGSTOP,SIGTSTP,SIGCONT,!SIGCHLD,SIGTTIN,SIGTTOU,!SIGIO,SIGXCPU,SIGXFSZ,!SIGVTALRM,!SIGPROF,!SIGWINCH,SIGLOST,SIGUSR1,SIGUSR2,SIGPWR,!SIGPOLL,SIGWIND,SIGPHONE,!SIGWAITING,!SIGLWP,SIGDANGER,SIGGRANT,SIGRETRACT,SIGMSG,SIGSOUND,SIGSAK,!SIGPRIO,!SIGCANCEL,SIGINFO";
        private object syncRoot = new object();

        private DebuggerSession debugger;

        /// <summary>
        /// Filled once, from the first non-empty signal list the debugger returns, and later used
        /// as the baseline for GetChangedSignals.
        /// </summary>
        private Dictionary<string, GdbSessionBase.SignalInfo> signalCache;

        private Dictionary<string, bool> defaultStops =
            new Dictionary<string, bool>();

        /// <summary>
        /// Queued changes by signal name. Later calls for the same name update the same entry until
        /// a flush clears it.
        /// </summary>
        private Dictionary<string, GdbSessionBase.SignalInfo> pendingUpdates =
            new Dictionary<string, GdbSessionBase.SignalInfo>();

        public SignalManager(DebuggerSession debugger)
        {
            this.debugger = debugger;
            // Each time the session raises CommandIntercepted, queued changes are flushed.
            debugger.CommandIntercepted += this.OnStateChanged;
            string[] array = DebuggerSession.SignalManager.DefaultSignalList.Split(new char[] { ',' });
            for (int i = 0; i < array.Length; i++)
            {
                string text = array[i];
                if (text[0] == '!')
                {
                    this.defaultStops[text.Substring(1)] = false;
                }
                else
                {
                    this.defaultStops[text] = true;
                }
            }
        }

        private void OnStateChanged(GdbSession session, bool intercepted)
        {
            this.FlushPending();
        }

        /// <summary>
        /// Leaves at once under the lock if nothing is queued. It then loads current signals
        /// without the lock, merges each queued entry into the matching current signal, and sends
        /// only those that MergeWith reports as changed. The queue is cleared even for names the
        /// debugger did not list, so those updates are dropped.
        /// </summary>
        private void FlushPending()
        {
            object obj = this.syncRoot;
            lock (obj)
            {
                if (this.pendingUpdates.Count == 0)
                {
                    return;
                }
            }

            // If loading fails, the queue is kept for the next flush.
            GdbSessionBase.SignalInfo[] array = this.LoadSignals();
            if (array == null)
            {
                return;
            }

            List<GdbSessionBase.SignalInfo> list =
                new List<GdbSessionBase.SignalInfo>();
            obj = this.syncRoot;
            lock (obj)
            {
                GdbSessionBase.SignalInfo[] array2 = array;
                for (int i = 0; i < array2.Length; i++)
                {
                    GdbSessionBase.SignalInfo signalInfo = array2[i];
                    GdbSessionBase.SignalInfo signalInfo2;
                    if (this.pendingUpdates.TryGetValue(signalInfo.Name, out signalInfo2) &&
                        signalInfo.MergeWith(signalInfo2, false))
                    {
                        list.Add(signalInfo);
                    }
                }

                this.pendingUpdates.Clear();
            }

            foreach (GdbSessionBase.SignalInfo current in list)
            {
                this.debugger.SetSignalHandling(current.Name, current.Stop, current.Print, current.Pass);
            }
        }

        private GdbSessionBase.SignalInfo[] LoadSignals()
        {
            // Asks the debugger on every call; the cache is filled only the first time a non-empty
            // list comes back.
            GdbSessionBase.SignalInfo[] array = this.debugger.GetSignals();
            object obj = this.syncRoot;
            lock (obj)
            {
                if (this.signalCache == null && array != null && array.Length != 0)
                {
                    this.signalCache = new Dictionary<string, GdbSessionBase.SignalInfo>();
                    GdbSessionBase.SignalInfo[] array2 = array;
                    for (int i = 0; i < array2.Length; i++)
                    {
                        GdbSessionBase.SignalInfo signalInfo = array2[i];
                        this.signalCache[signalInfo.Name] = signalInfo;
                    }
                }
            }

            return array;
        }

        /// <summary>
        /// While the target runs, the lease from RequestStopLease(true) is held for the length of
        /// the query and disposed afterwards.
        /// </summary>
        public GdbSessionBase.SignalInfo[] GetSignals()
        {
            if (!this.debugger.IsTargetRunning)
            {
                return this.LoadSignals();
            }

            using (this.debugger.RequestStopLease(true))
            {
                return this.LoadSignals();
            }
        }

        /// <summary>
        /// Queues a new Stop value and keeps any Print or Pass already queued for the name. A null
        /// stop is replaced by the signal's default when the name is in the default list, and
        /// otherwise is queued as null.
        /// </summary>
        public void SetStop(string name, bool? stop)
        {
            object obj = this.syncRoot;
            lock (obj)
            {
                GdbSessionBase.SignalInfo signalInfo;
                if (!this.pendingUpdates.TryGetValue(name, out signalInfo))
                {
                    signalInfo = new GdbSessionBase.SignalInfo
                    {
                        Name = name
                    };
                }

                bool value;
                if (!stop.HasValue && this.defaultStops.TryGetValue(name, out value))
                {
                    stop = value;
                }

                signalInfo.Stop = stop;
                this.pendingUpdates[name] = signalInfo;
            }
        }

        /// <summary>
        /// Merges each given signal into its queued entry and stores the entry only when MergeWith
        /// reports a change. The changes are sent at once only when applyNow is set and the target
        /// is stopped; otherwise they wait for the next CommandIntercepted flush.
        /// </summary>
        public void MergeSignals(GdbSessionBase.SignalInfo[] signals, bool applyNow)
        {
            object obj = this.syncRoot;
            lock (obj)
            {
                GdbSessionBase.SignalInfo[] array = signals;
                for (int i = 0; i < array.Length; i++)
                {
                    GdbSessionBase.SignalInfo signalInfo = array[i];
                    GdbSessionBase.SignalInfo signalInfo2;
                    if (!this.pendingUpdates.TryGetValue(signalInfo.Name, out signalInfo2))
                    {
                        signalInfo2 = new GdbSessionBase.SignalInfo
                        {
                            Name = signalInfo.Name
                        };
                    }

                    if (signalInfo2.MergeWith(signalInfo, true))
                    {
                        this.pendingUpdates[signalInfo.Name] = signalInfo2;
                    }
                }
            }

            if (applyNow && !this.debugger.IsTargetRunning)
            {
                this.FlushPending();
            }
        }

        /// <summary>
        /// Queues each listed default Stop value and leaves other queued fields alone. Nothing is
        /// sent until the next flush.
        /// </summary>
        public void ResetToDefaults()
        {
            object obj = this.syncRoot;
            lock (obj)
            {
                foreach (KeyValuePair<string, bool> current in this.defaultStops)
                {
                    GdbSessionBase.SignalInfo signalInfo;
                    if (!this.pendingUpdates.TryGetValue(current.Key, out signalInfo))
                    {
                        signalInfo = new GdbSessionBase.SignalInfo
                        {
                            Name = current.Key
                        };
                    }

                    signalInfo.Stop = current.Value;
                    this.pendingUpdates[current.Key] = signalInfo;
                }
            }
        }

        /// <summary>
        /// Returns baseline entries that differ from the debugger's current state according to
        /// MergeWith. With omitDefaultStops, signals in the default list drop Stop, and are left
        /// out entirely when neither Pass nor Print is set.
        /// </summary>
        public GdbSessionBase.SignalInfo[] GetChangedSignals(bool omitDefaultStops)
        {
            GdbSessionBase.SignalInfo[] array = this.LoadSignals();
            // No current list or no baseline gives an empty array, not null.
            if (array == null || this.signalCache == null)
            {
                return new GdbSessionBase.SignalInfo[0];
            }

            var list =
                new List<GdbSessionBase.SignalInfo>();
            object obj = this.syncRoot;
            lock (obj)
            {
                GdbSessionBase.SignalInfo[] array2 = array;
                for (int i = 0; i < array2.Length; i++)
                {
                    GdbSessionBase.SignalInfo signalInfo = array2[i];
                    GdbSessionBase.SignalInfo signalInfo2;
                    if (this.signalCache.TryGetValue(signalInfo.Name, out signalInfo2) &&
                        signalInfo2.MergeWith(signalInfo, false))
                    {
                        if (omitDefaultStops && this.defaultStops.ContainsKey(signalInfo.Name))
                        {
                            signalInfo2.Stop = default(bool?);
                            if (!signalInfo2.Pass.HasValue && !signalInfo2.Print.HasValue)
                            {
                                continue;
                            }
                        }

                        list.Add(signalInfo2);
                    }
                }
            }

            return list.ToArray();
        }
    }
}
