/*
 * Keeps the debugger's breakpoint records in step with a GDB/MI session: it sends break, watch and
 * catch commands, parses the MI replies into breakpoint objects, and keeps them in breakpointsById
 * keyed by GDB number. AddBreakpoint is the common path for every create method; it runs the
 * command under a stop lease, builds a Breakpoint3 from the reply, registers it, and fires
 * BreakpointCreated. Address filters add a second enabled state: a breakpoint whose resolved
 * address lies in an active filter is disabled in GDB, and its wanted state is kept in
 * fallbackEnabled until the filter is removed. A nested shared-library list is filled in the
 * background and updated from library events. Callers are told of changes through
 * breakpointsChanged and BreakpointStateChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using GDBController;
using MeldeTia.Tools;
using MiTuple = MiResultParser.MiTuple;
using MiList = MiResultParser.MiList;
using MiRecord = MiResultParser.MiRecord;
using MiNamedValue = MiResultParser.MiNamedValue;
using MiValue = MiResultParser.MiValue;

public partial class DebuggerSession : GdbSessionBase
{
    public partial class BreakpointManager
    {
        /// <summary>
        /// Returns early for a null or empty list, or when nobody is subscribed, so no stop lease
        /// is taken for nothing. Otherwise the handlers get a scope that is disposed once they
        /// return, so they may send commands while the target is held.
        /// </summary>
        public void NotifyBreakpointsChanged(List<Breakpoint2> breakpoints, bool lockSession = true)
        {
            if (breakpoints == null || breakpoints.Count <= 0 || breakpointsChanged == null)
                return;

            using (CommandScope scope = host.CreateStopLease(lockSession))
                breakpointsChanged(breakpoints, scope, true);
        }

        /// <summary>
        /// Returns null when there is no host or options. Otherwise it returns GDB's breakpoint
        /// table merged with any breakpoints reported while the "sharedlibrary" command ran.
        /// </summary>
        public void RefreshBreakpoints(out List<Breakpoint2> breakpoints)
        {
            if (host == null || host.Options == null)
            {
                breakpoints = null;
                return;
            }

            using (host.RequestStopLease(false))
            {
                List<Breakpoint2> collected = new List<Breakpoint2>();
                // Breakpoints reported through BreakpointHit while the CLI command runs are
                // gathered here. The list is locked so that calls which overlap do not corrupt it.
                BreakpointsChangedHandler handler = (hit, scope, refreshed) =>
                {
                    if (hit != null)
                        lock (collected)
                            collected.AddRange(hit);
                };
                // The handler is attached only for the duration of the "sharedlibrary" command, so
                // it catches what loading libraries resolves or creates and nothing later.
                host.Options.BreakpointHit += handler;
                host.ExecuteCliCommand("sharedlibrary");
                host.Options.BreakpointHit -= handler;
                breakpoints = host.Options.ReadBreakpointTable();
                // Only the table read from GDB is announced to listeners. The collected extras are
                // merged into the returned list afterwards, and Distinct drops entries that appear
                // in both.
                NotifyBreakpointsChanged(breakpoints, true);
                if (collected.Count > 0)
                    breakpoints = DataExtensions.EnsureNotNull(breakpoints).Concat(collected).Distinct().ToList();
            }
        }

        /// <summary>
        /// Points an existing source breakpoint at another file while it keeps its object. If
        /// changedBreakpoints is given, the moved breakpoint is appended to it for the caller to
        /// announce. Otherwise listeners are told right away under a new stop lease.
        /// </summary>
        public void MoveBreakpoint(Breakpoint2 breakpoint, string newFileName, List<Breakpoint2> changedBreakpoints)
        {
            // Only breakpoints whose location Kind is 0 are accepted. Any other kind is rejected
            // before anything is changed.
            if (breakpoint == null || breakpoint.Location.Kind != 0)
                throw new ArgumentException("The specified breakpoint cannot be moved.");

            Breakpoint3 existing = breakpoint as Breakpoint3;
            if (existing == null)
                throw new Exception("Invalid breakpoint object");

            // The location is copied out, edited and assigned back, so the setter on Location sees
            // the new file name.
            BreakpointLocation location = existing.Location;
            location.FileName = newFileName;
            existing.Location = location;

            // A fresh GDB breakpoint is created at the edited location. SwapIdentity then
            // exchanges identities between it and the existing object, and the replacement object
            // is deleted through DeleteBreakpoint. The existing object is what callers go on
            // holding.
            Breakpoint2 replacement = AddBreakpoint(breakpoint.Location, null);
            if (replacement == null)
                throw new Exception("Failed to create a new breakpoint");

            existing.SwapIdentity((Breakpoint3)replacement);
            DeleteBreakpoint(replacement);

            if (breakpointsChanged != null)
            {
                if (changedBreakpoints == null)
                {
                    using (CommandScope scope = host.CreateStopLease(true))
                        breakpointsChanged(new List<Breakpoint2> { breakpoint }, scope, true);
                }
                else
                    changedBreakpoints.Add(breakpoint);
            }
        }

        /// <summary>
        /// Only a line distance of 0 is supported. The location is marked resolved, so it is built
        /// as already known to GDB.
        /// </summary>
        public Breakpoint2 CreateBreakpointAtLocation(string location, int lineDistance)
        {
            if (lineDistance != 0)
                throw new ArgumentException("Non-zero line distances are not supported");
            return AddBreakpoint(new BreakpointLocation(location) { IsResolved = true }, null);
        }

        public Breakpoint2 CreateBreakpointAtAddress(ulong address, bool temporary = false, bool resolved = false)
        {
            return AddBreakpoint(new BreakpointLocation(address) { IsTemporary = temporary, IsResolved = resolved }, null);
        }

        /// <summary>
        /// Wraps AddBreakpoint so that any failure, including the limit and inactive-session
        /// exceptions, comes back as a null result plus the exception message in error.
        /// </summary>
        public Breakpoint2 TryCreateBreakpoint(string location, out string error, bool hardware = false)
        {
            try
            {
                error = null;
                return AddBreakpoint(new BreakpointLocation(location) { IsHardware = hardware }, null);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        public Breakpoint2 CreateBreakpoint(string location, bool resolved = false)
        {
            return AddBreakpoint(new BreakpointLocation(location) { IsResolved = resolved }, null);
        }

        /// <summary>
        /// Scans values from index for the first "bkpt" entry that is a tuple with a number, and
        /// returns that tuple and number through the out parameters. Its result is the breakpoint's
        /// addresses: one plain "addr"; for addr "&lt;MULTIPLE&gt;", the child location tuples that
        /// follow (for example {number="2.1",addr=0x1000} and {number="2.2",addr=0x2000} give two
        /// entries); or, for watchpoints, the address in a "*ADDR" "what" field. It returns null
        /// with the tuple still set when none applies, and null, null and -1 when no numbered
        /// "bkpt" entry is found.
        /// </summary>
        private static BreakpointLocation2[] ParseBreakpointLocations(List<MiNamedValue> values, ref int index, out MiTuple breakpoint, out int number)
        {
            while (index < values.Count)
            {
                MiNamedValue value = values[index];
                if (value.Name == "bkpt")
                {
                    breakpoint = value.Value as MiTuple;
                    if (breakpoint != null)
                    {
                        number = breakpoint.GetIntOrDefault("number", -1);
                        if (number != -1)
                        {
                            ulong address;
                            // An "addr" that parses to ulong.MaxValue is not taken as a single
                            // address, so such a reply falls through to the other address checks.
                            if (breakpoint.TryGetULong("addr", out address) && address != ulong.MaxValue)
                                return new[] { new BreakpointLocation2(address, null) };

                            if (breakpoint.GetValueText("addr") == "<MULTIPLE>")
                            {
                                List<BreakpointLocation2> locations = new List<BreakpointLocation2>();
                                // The child location entries come right after the parent in the
                                // ordered pairs, so scanning starts one position past the parent.
                                index++;
                                while (index < values.Count)
                                {
                                    MiNamedValue child = values[index];
                                    if (child.Name == "bkpt")
                                    {
                                        // On reaching the next "bkpt" entry, index is stepped back
                                        // one place, so it is left on the last child and that
                                        // entry is not taken as part of this breakpoint.
                                        index--;
                                        break;
                                    }

                                    MiTuple childTuple = child.Value as MiTuple;
                                    if (childTuple != null)
                                    {
                                        string childNumber = childTuple.GetValueText("number");
                                        if (childTuple.TryGetULong("addr", out address))
                                            locations.Add(new BreakpointLocation2(address, childNumber));
                                    }
                                    index++;
                                }

                                // If no children followed as siblings, the reply may instead nest
                                // them under the parent's "locations" path, which is tried next.
                                if (locations.Count == 0)
                                {
                                    foreach (MiTuple location in DataExtensions.EnsureNotNull(breakpoint.GetItemsByPath("locations")).OfType<MiTuple>())
                                    {
                                        string locationNumber = location.GetValueText("number");
                                        if (location.TryGetULong("addr", out address))
                                            locations.Add(new BreakpointLocation2(address, locationNumber));
                                    }
                                }

                                if (locations.Count > 0)
                                    return locations.ToArray();
                            }

                            if (breakpoint.GetValueText("type")?.Contains("watchpoint") ?? false)
                            {
                                string what = breakpoint.GetValueText("what");
                                if (what?.StartsWith("*") == true && GDBWorkaroundDatabase.ParseAddr(what.Substring(1), out address))
                                    return new[] { new BreakpointLocation2(address, null) };
                            }

                            return null;
                        }
                    }
                }
                index++;
            }

            number = -1;
            breakpoint = null;
            return null;
        }

        /// <summary>
        /// Central create path shared by every public create method. It checks the user limit and
        /// that the session is active, sends (or takes over) the break command, then turns the
        /// reply into a registered Breakpoint3. It throws on any error reply or on a reply without
        /// a breakpoint number, so callers never get a half-registered breakpoint. The context
        /// argument is passed on to the Breakpoint3 constructor unchanged.
        /// </summary>
        private Breakpoint2 AddBreakpoint(BreakpointLocation location, string context = null)
        {
            // A limit of 0 or less means no limit. With a limit of 10 and 10 breakpoints
            // registered, the eleventh request throws before any command is sent.
            if (host.Settings.MaxBreakpointLimit > 0 && breakpointsById.Count >= host.Settings.MaxBreakpointLimit)
                throw new Exception("User-defined breakpoint limit exceeded. Please remove some breakpoints or adjust the limit via Advanced GDB Settings page.");
            if (!((GdbSession)host).IsSessionActive)
                throw new OperationCanceledException();

            using (host.RequestStopLease(host.AsyncSupportsBreakpoints))
            {
                // When execState is not active, the pending flag is cleared, so the command is
                // built without it.
                if (!host.execState.IsActive)
                    location.IsPending = false;

                MiRecord result;
                // If a PendingCommandScope has already put out a command, its reply is used in
                // place of sending a new one. Exchange clears the field in the same step, so only
                // one caller can take that reply.
                PendingCommandScope pending = Interlocked.Exchange(ref pendingCommand, null);
                if (pending != null)
                    result = pending.GetResponse();
                else
                    result = host.ParseCommandResult(host.ExecuteCommand(location.CommandText), true, false);

                // If GDB rejects the pending form with "Unknown option", execState is switched off
                // for later calls and the command is sent once more without the pending flag.
                if (host.execState.IsActive && result != null && result.Payload == "error" && result.Results != null)
                {
                    string message = result.Results.GetValueText("msg");
                    if (message != null && message.Contains("Unknown option") && location.IsPending)
                    {
                        host.execState.IsActive = false;
                        location.IsPending = false;
                        result = host.ParseCommandResult(host.ExecuteCommand(location.CommandText), true, false);
                    }
                }

                if (result == null)
                    throw new Exception("The GDB session did not accept the breakpoint command");
                if ((result.Payload != "done" && result.Payload != "breakpoint-created") || result.Results == null)
                    throw new Exception("Failed to create a breakpoint: " + result.Results?.GetValueText("msg"));

                Breakpoint3 breakpoint;
                // Watch commands reply under a key that ends in "pt" and not under "bkpt", so
                // every such entry that holds a number is accepted, and the last one found wins.
                if (location.IsWatchpoint)
                {
                    MiTuple info = null;
                    if (result.Results.Entries != null)
                    {
                        foreach (KeyValuePair<string, MiValue> pair in result.Results.Entries)
                        {
                            if (pair.Key.EndsWith("pt"))
                            {
                                MiTuple tuple = pair.Value as MiTuple;
                                if (tuple != null && tuple.Entries?.ContainsKey("number") == true)
                                    info = tuple;
                            }
                        }
                    }

                    if (info == null)
                        throw new Exception("Data breakpoint command did not return a 'hw-awpt' parameter");

                    int number = info.GetIntOrDefault("number", -1);
                    if (number == -1)
                        throw new Exception("Data breakpoint command did not return a breakpoint number");

                    BreakpointLocation2[] addresses = null;
                    string expression = info.GetValueText("exp");
                    ulong address;
                    // Only an expression of the form "*0x..." yields an address. For "*0x20001000"
                    // the hex digits after the prefix give 0x20001000; any other expression leaves
                    // the watchpoint without addresses.
                    if (expression != null && expression.StartsWith("*0x") && ulong.TryParse(expression.Substring(3), NumberStyles.HexNumber, null, out address))
                        addresses = new[] { new BreakpointLocation2(address, null) };

                    breakpoint = new Breakpoint3(number, addresses, location, context) { IsEnabled = true };
                }
                else
                {
                    int index = 0;
                    MiTuple info;
                    int number;
                    BreakpointLocation2[] addresses = ParseBreakpointLocations(result.Results.OrderedPairs, ref index, out info, out number);
                    if (info == null || number == -1)
                        throw new Exception("The breakpoint command did not return a breakpoint number");

                    // A software breakpoint whose address falls inside a watched address filter is
                    // deleted again and re-created as a hardware breakpoint. The recursion stops
                    // because IsHardware is now true, so this branch is skipped on the second
                    // pass.
                    if (!location.IsHardware && IsAddressWatched(addresses))
                    {
                        host.ExecuteCommand("-break-delete {0}", number);
                        location.IsHardware = true;
                        return AddBreakpoint(location, context);
                    }

                    breakpoint = new Breakpoint3(number, addresses, location, context);
                    string enabled = info.GetValueText("enabled");
                    // An "enabled" value other than "y" or "n", or none at all, leaves the default
                    // that Breakpoint3 sets for itself.
                    if (enabled == "y")
                        breakpoint.IsEnabled = true;
                    else if (enabled == "n")
                        breakpoint.IsEnabled = false;
                }

                // Registration is by GDB number. A reused number overwrites the earlier entry, so
                // a number is never listed twice.
                lock (breakpointsById)
                    breakpointsById[breakpoint.Number] = breakpoint;

                breakpointCreatedHandlers?.Invoke(location, breakpoint);

                // A new breakpoint that resolves inside an active address filter is suppressed at
                // once. SetBreakpointActive stores its enabled state and disables it in GDB.
                lock (activeAddressFilters)
                {
                    bool filtered = false;
                    foreach (BreakpointLocation2 resolved in DataExtensions.EnsureNotNull(breakpoint.ResolvedLocations))
                    {
                        foreach (AddressFilter filter in activeAddressFilters)
                        {
                            if (filter.Contains2(resolved.Address))
                            {
                                filtered = true;
                                break;
                            }
                        }
                        if (filtered)
                            break;
                    }

                    if (filtered)
                        SetBreakpointActive(breakpoint, true);
                }

                return breakpoint;
            }
        }

        /// <summary>
        /// The add and remove accessors use a compare-and-swap loop. If another thread replaced the
        /// delegate between the read and the swap, the loop retries with the newer value, so no
        /// subscription is lost.
        /// </summary>
        public event Action<BreakpointLocation, Breakpoint2> BreakpointCreated
        {
            add
            {
                Action<BreakpointLocation, Breakpoint2> current = breakpointCreatedHandlers, previous;
                do
                {
                    previous = current;
                    Action<BreakpointLocation, Breakpoint2> combined = (Action<BreakpointLocation, Breakpoint2>)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref breakpointCreatedHandlers, combined, previous);
                } while (!ReferenceEquals(current, previous));
            }
            remove
            {
                Action<BreakpointLocation, Breakpoint2> current = breakpointCreatedHandlers, previous;
                do
                {
                    previous = current;
                    Action<BreakpointLocation, Breakpoint2> reduced = (Action<BreakpointLocation, Breakpoint2>)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref breakpointCreatedHandlers, reduced, previous);
                } while (!ReferenceEquals(current, previous));
            }
        }

        public event EventHandler<BreakpointEventArgs> BreakpointStateChanged
        {
            add
            {
                EventHandler<BreakpointEventArgs> current = breakpointStateChangedHandlers, previous;
                do
                {
                    previous = current;
                    EventHandler<BreakpointEventArgs> combined = (EventHandler<BreakpointEventArgs>)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref breakpointStateChangedHandlers, combined, previous);
                } while (!ReferenceEquals(current, previous));
            }
            remove
            {
                EventHandler<BreakpointEventArgs> current = breakpointStateChangedHandlers, previous;
                do
                {
                    previous = current;
                    EventHandler<BreakpointEventArgs> reduced = (EventHandler<BreakpointEventArgs>)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref breakpointStateChangedHandlers, reduced, previous);
                } while (!ReferenceEquals(current, previous));
            }
        }

        /// <summary>
        /// Checks resolved addresses against addressFilters (not activeAddressFilters). The field
        /// is read once into a local, so a list swapped in by another thread does not affect a scan
        /// that is already running. A null list or null locations counts as not watched.
        /// </summary>
        private bool IsAddressWatched(BreakpointLocation2[] locations)
        {
            List<AddressFilter> filters = addressFilters;
            if (filters == null || locations == null)
                return false;

            foreach (BreakpointLocation2 location in locations)
                foreach (AddressFilter filter in filters)
                    if (filter.Contains2(location.Address))
                        return true;

            return false;
        }

        /// <summary>
        /// Moves a breakpoint into or out of the filter-suppressed state, which is tracked by
        /// isLoading. Entering it saves IsEnabled in fallbackEnabled and disables the breakpoint in
        /// GDB; leaving it restores fallbackEnabled. The flag changes only after GDB accepts the
        /// command, so a failed command returns false and leaves the state as it was.
        /// </summary>
        private bool SetBreakpointActive(Breakpoint2 breakpoint, bool active)
        {
            Breakpoint3 bp = breakpoint as Breakpoint3 ?? throw new Exception("Invalid breakpoint object");
            if (bp.isLoading == active)
                return true;

            if (active)
            {
                bp.fallbackEnabled = bp.IsEnabled;
                if (!ApplyEnabledState(bp, false, null))
                    return false;
            }
            else if (!ApplyEnabledState(bp, bp.fallbackEnabled, null))
                return false;

            bp.isLoading = active;
            return true;
        }

        /// <summary>
        /// Adds or removes filters from activeAddressFilters. Breakpoints whose resolved addresses
        /// fall inside the given filters, and which are not yet in the requested state, are then
        /// switched. The GDB commands are sent after breakpointsById is unlocked, so the lock is
        /// not held during command round trips. Listeners are told about the affected breakpoints,
        /// and an empty set sends no notice.
        /// </summary>
        public void UpdateAddressFilters(bool add, IEnumerable<AddressFilter> filters)
        {
            List<Breakpoint3> affected = new List<Breakpoint3>();
            lock (activeAddressFilters)
            {
                foreach (AddressFilter filter in filters)
                {
                    if (add)
                        activeAddressFilters.Add(filter);
                    else
                        activeAddressFilters.Remove(filter);
                }
            }

            lock (breakpointsById)
            {
                foreach (Breakpoint3 bp in breakpointsById.Values)
                {
                    // Breakpoints already in the requested state are skipped. This keeps a second
                    // add from overwriting the saved fallbackEnabled with the forced-off value.
                    if (bp.isLoading != add)
                    {
                        bool matches = false;
                        foreach (BreakpointLocation2 location in DataExtensions.EnsureNotNull(bp.ResolvedLocations))
                        {
                            foreach (AddressFilter filter in filters)
                            {
                                if (filter.Contains2(location.Address))
                                {
                                    matches = true;
                                    break;
                                }
                            }
                        }

                        if (matches)
                            affected.Add(bp);
                    }
                }
            }

            foreach (Breakpoint3 bp in affected)
                SetBreakpointActive(bp, add);

            NotifyBreakpointsChanged(affected.Cast<Breakpoint2>().ToList(), true);
        }

        public bool SetBreakpointEnabled(Breakpoint2 breakpoint, bool enabled, BreakpointLocation2 location)
        {
            Breakpoint3 bp = breakpoint as Breakpoint3 ?? throw new Exception("Invalid breakpoint object");
            // While a filter holds the breakpoint disabled, only the wanted state is recorded. It
            // reaches GDB when the filter is removed and SetBreakpointActive restores
            // fallbackEnabled.
            if (bp.isLoading)
            {
                bp.fallbackEnabled = enabled;
                return true;
            }
            return ApplyEnabledState(bp, enabled, location);
        }

        /// <summary>
        /// Sends "-break-enable" or "-break-disable" for the whole breakpoint, or for one location
        /// when that location has a number. For example, disabling location "2.1" sends
        /// "-break-disable 2.1" and updates only that location's Enabled flag. It returns true at
        /// once when the requested state already equals the breakpoint-level IsEnabled, and false
        /// when GDB does not answer "done".
        /// </summary>
        private bool ApplyEnabledState(Breakpoint3 breakpoint, bool enabled, BreakpointLocation2 location)
        {
            if (enabled == breakpoint.IsEnabled)
                return true;

            // A location without a GDB number cannot be addressed on its own, so the command falls
            // back to the whole breakpoint.
            if (location != null && location.Number == null)
                location = null;

            string id = breakpoint.Number.ToString();
            if (location != null)
                id = location.Number;

            if (host.ParseCommandResult(host.ExecuteWithStopLease(host.AsyncSupportsBreakpoints, "-break-{0}able {1}", enabled ? "en" : "dis", id), true, false)?.Payload != "done")
                return false;

            if (location == null)
                breakpoint.IsEnabled = enabled;
            else
                location.Enabled = enabled;

            breakpointStateChangedHandlers?.Invoke(this, new BreakpointEventArgs { Breakpoint = breakpoint, ChangeKind = BreakpointChangeKind.Changed });
            return true;
        }

        internal IDisposable DisableBreakpoints(Breakpoint2[] breakpoints)
        {
            // All numbers are joined by spaces into one "-break-disable 1 2 3" command; the
            // returned disposable re-enables them when it is disposed.
            string numbers = string.Join(" ", DataExtensions.ArraySelect<Breakpoint2, string>(breakpoints, b => b.Number.ToString()));
            host.ExecuteDoneCommand("-break-disable {0}", numbers);
            // The numbers string is captured by the closure, so disposal re-enables exactly the
            // set that was disabled, even if the array changes later.
            return new ActionDisposable(() => host.ExecuteDoneCommand("-break-enable {0}", numbers));
        }

        public bool DeleteBreakpoint(Breakpoint2 breakpoint)
        {
            if (host.IsPaused)
                return true;

            // The entry is removed from breakpointsById, and listeners are told, only after GDB
            // answers "done". A failed delete leaves the record in place and returns false.
            MiRecord result = host.ParseCommandResult(host.ExecuteWithStopLease(host.AsyncSupportsBreakpoints, "-break-delete {0}", breakpoint.Number), true, false);
            if (result == null)
                return false;
            if (result.Payload != "done")
                return false;

            lock (breakpointsById)
                breakpointsById.Remove(breakpoint.Number);

            breakpointStateChangedHandlers?.Invoke(this, new BreakpointEventArgs { Breakpoint = breakpoint, ChangeKind = BreakpointChangeKind.Removed });
            return true;
        }

        /// <summary>
        /// Maps the read and write flags to a watchpoint kind. If both are set it is an access
        /// watchpoint, if only read is set it is a read watchpoint, and otherwise, including
        /// neither, it is a write watchpoint.
        /// </summary>
        public Breakpoint2 CreateWatchpoint(string expression, bool read, bool write)
        {
            // A bare address such as "0x1000" becomes "*0x1000", so the memory at that address is
            // watched and not the constant value.
            if (expression.StartsWith("0x"))
                expression = "*" + expression;

            BreakpointKind kind = BreakpointKind.WriteWatchpoint;
            if (read & write)
                kind = BreakpointKind.AccessWatchpoint;
            else if (read)
                kind = BreakpointKind.ReadWatchpoint;

            return AddBreakpoint(new BreakpointLocation { Expression = expression, Kind = kind, IsResolved = true }, null);
        }

        /// <summary>
        /// The data argument must be a BreakpointRequest2; any other type fails the cast with an
        /// exception.
        /// </summary>
        internal void HandleSharedLibraryEvent(object data)
        {
            host.OnAttached();
            sessionState.UpdateLibraryList((BreakpointRequest2)data);
        }

        public bool HasUserBreakpoints()
        {
            lock (breakpointsById)
            {
                int count = 0;
                foreach (KeyValuePair<int, Breakpoint3> pair in breakpointsById)
                {
                    if (!ReferenceEquals(pair.Value, host.current))
                    {
                        if (pair.Value.HasLocations)
                            return false;
                        count++;
                    }
                }

                if (count == 0)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Collects enabled breakpoints that have any location equal to the address. The inner
        /// break adds each breakpoint once, even when several of its locations match. Disabled
        /// breakpoints are never returned.
        /// </summary>
        public List<Breakpoint2> GetBreakpointsAtAddress(ulong address)
        {
            List<Breakpoint2> result = new List<Breakpoint2>();
            lock (breakpointsById)
            {
                foreach (KeyValuePair<int, Breakpoint3> pair in breakpointsById)
                {
                    if (pair.Value.IsEnabled)
                    {
                        BreakpointLocation2[] locations = pair.Value.Locations;
                        if (locations != null)
                        {
                            foreach (BreakpointLocation2 location in locations)
                            {
                                if (location.Address == address)
                                {
                                    result.Add(pair.Value);
                                    break;
                                }
                            }
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// A number of -1 means the stop was not tied to a known breakpoint, so no lookup is done.
        /// For a known breakpoint, the hit count is updated. If details are given, the locations
        /// are parsed again; listeners are notified, with a null scope, only when UpdateLocations
        /// reports a change.
        /// </summary>
        internal void OnBreakpointHit(int number, int hitCount, MiTuple details)
        {
            Breakpoint3 breakpoint = null;
            if (number != -1)
            {
                lock (breakpointsById)
                    breakpointsById.TryGetValue(number, out breakpoint);
            }

            if (breakpoint != null)
            {
                breakpoint.SetHitCount(hitCount);
                if (details != null)
                {
                    int index = 0;
                    MiTuple info;
                    int parsedNumber;
                    BreakpointLocation2[] locations = ParseBreakpointLocations(details.OrderedPairs, ref index, out info, out parsedNumber);
                    if (breakpoint.UpdateLocations(locations))
                        breakpointsChanged?.Invoke(new List<Breakpoint2> { breakpoint }, null, false);
                }
            }
        }

        /// <summary>
        /// Sends one "-break-enable" command for the breakpoints recorded as enabled, with the
        /// numbers joined as " 1 4 7". It does nothing when none are recorded as enabled. The
        /// records are copied under the lock, so the command is sent without holding it.
        /// </summary>
        public void EnableAllBreakpoints()
        {
            List<Breakpoint3> breakpoints = new List<Breakpoint3>();
            lock (breakpointsById)
                breakpoints.AddRange(breakpointsById.Values);

            StringBuilder ids = new StringBuilder();
            foreach (Breakpoint3 bp in breakpoints)
            {
                if (bp.IsEnabled)
                    ids.Append(" " + bp.Number.ToString());
            }

            if (ids.Length != 0)
                host.ExecuteCommand("-break-enable{0}", ids);
        }

        /// <summary>
        /// Asks GDB for the breakpoint's info and returns the first "fullname" found. The top-level
        /// field comes first; otherwise a location's fullname that starts with "/" is used. The
        /// table is accepted in either shape: "BreakpointTable.body" as a list, or, when that path
        /// is absent, "BreakpointTable" as a tuple of named entries. It returns null for anything
        /// other than a Breakpoint3, for a missing reply, or when no path is found.
        /// </summary>
        public string GetBreakpointSourcePath(Breakpoint2 breakpoint)
        {
            if (!(breakpoint is Breakpoint3))
                return null;

            MiRecord result = host.ParseCommandResult(host.ExecuteCommand("-break-info {0}", breakpoint.Number), true, false);
            if (result == null)
                return null;

            IEnumerable entries = null;
            MiValue table = result.GetResult("BreakpointTable.body");
            MiList list = table as MiList;
            if (list != null)
                entries = list.Items;
            else if (table == null)
            {
                MiTuple tuple = result.GetResult("BreakpointTable") as MiTuple;
                if (tuple != null)
                    entries = tuple.OrderedPairs;
            }

            if (entries != null)
            {
                foreach (object entry in entries)
                {
                    MiTuple info;
                    MiNamedValue named = entry as MiNamedValue;
                    if (named != null)
                        info = named.Value as MiTuple;
                    else
                        info = entry as MiTuple;

                    if (info != null)
                    {
                        string fullName = info.GetValueText("fullname");
                        if (fullName != null)
                            return fullName;

                        foreach (MiNamedValue location in DataExtensions.EnsureNotNull(info.GetResultsByPath("locations")))
                        {
                            string path = (location.Value as MiTuple)?.GetValueText("fullname");
                            if (path != null && path.StartsWith("/"))
                                return path;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Wraps a catchpoint created by the host in a Breakpoint3 with no addresses. A number of
        /// -1 from the host means failure and gives null. The result is not added to
        /// breakpointsById.
        /// </summary>
        private Breakpoint3 CreateFunctionBreakpoint(string expression)
        {
            using (host.RequestStopLease(host.AsyncSupportsBreakpoints))
            {
                int number = host.CreateCatchpoint(expression);
                if (number == -1)
                    return null;

                BreakpointLocation location = new BreakpointLocation { Kind = BreakpointKind.Catchpoint, Expression = expression };
                return new Breakpoint3(number, null, location, null);
            }
        }

        /// <summary>
        /// Three fixed slots track the exec, fork and vfork catchpoints. Syscall and C++ exception
        /// catchpoints are kept by request text; for example, Syscalls ["open"] becomes "syscall
        /// open". The summary is stored last, so Catchpoints reflects what was applied.
        /// </summary>
        public void SetCatchpoints(CatchpointSummary summary)
        {
            catchpointSlots.UpdateSlot(this, ref catchpointSlots.PrimaryBreakpoint, summary.Exec, "exec");
            catchpointSlots.UpdateSlot(this, ref catchpointSlots.SecondaryBreakpoint, summary.Fork, "fork");
            catchpointSlots.UpdateSlot(this, ref catchpointSlots.FallbackBreakpoint, summary.Vfork, "vfork");

            IEnumerable<string> syscalls = DataExtensions.EnsureNotNull<string>(summary.Syscalls).Select<string, string>(name => "syscall " + name);
            List<CXXCatchpoint> exceptions = summary.CXXCatchpoints;
            IEnumerable<string> exceptionNames = exceptions?.Select<CXXCatchpoint, string>(c => c.Request);

            catchpointSlots.UpdateSlotsByName(this, ref catchpointSlots.ByName, syscalls.Concat(DataExtensions.EnsureNotNull(exceptionNames)));
            lastCatchpoints = summary;
        }

        /// <summary>
        /// A step-over command issued while $pc sits on an address of a breakpoint whose Mode is
        /// not 0 is turned into the matching step-into command, and redirected is set to true. Any
        /// other command is left unchanged.
        /// </summary>
        public void AdjustStepCommand(GdbSession session, ref string command, ref bool redirected)
        {
            if (command != "-exec-next" && command != "-exec-next-instruction")
                return;

            // The dictionary is used only as a set of addresses. Duplicate addresses across
            // breakpoints collapse to one key.
            Dictionary<ulong, bool> addresses = new Dictionary<ulong, bool>();
            lock (breakpointsById)
            {
                foreach (KeyValuePair<int, Breakpoint3> pair in breakpointsById)
                {
                    if (pair.Value.Mode != 0 && pair.Value.Locations != null)
                    {
                        foreach (BreakpointLocation2 location in pair.Value.Locations)
                            addresses[location.Address] = true;
                    }
                }
            }

            ulong pc;
            // $pc is evaluated only when at least one such address exists, which avoids a round
            // trip to GDB on most step-over commands.
            if (addresses.Count > 0 && GDBWorkaroundDatabase.ParseAddr(host.EvaluateExpression("$pc", -1, -1, true), out pc) && addresses.ContainsKey(pc))
            {
                if (command == "-exec-next")
                    command = "-exec-step";
                else
                    command = "-exec-step-instruction";
                redirected = true;
            }
        }

        public CatchpointSummary Catchpoints => lastCatchpoints;

        /// <summary>
        /// List of loaded libraries kept as symbols, with lookup by path or by contained address.
        /// isLoaded and loadFailed decide whether a background reload is needed.
        /// </summary>
        private class SharedLibraryList : BreakpointProvider
        {
            private bool isLoaded;
            private bool loadFailed;

            /// <summary>
            /// Starts a reload only when the list was never loaded or a library event failed to
            /// parse. The operation's scope is begun before the thread starts and disposed by the
            /// thread after Attach, so the operation stays open for the whole load.
            /// </summary>
            public void StartLoadingInBackground(IAsyncOperation operation, DebuggerSession session)
            {
                lock (this)
                {
                    if (!isLoaded || loadFailed)
                    {
                        CommandScope commandScope = operation.Begin(false);
                        Thread thread = new Thread(() =>
                        {
                            if (!isLoaded || loadFailed)
                                Attach(session);
                            commandScope.Dispose();
                        });
                        thread.SetApartmentState(ApartmentState.STA);
                        thread.Start();
                    }
                }
            }

            /// <summary>
            /// Marking the list loaded before calling ListModules stops a second background load
            /// from being queued meanwhile. A null module list keeps the earlier contents.
            /// </summary>
            public override void Attach(DebuggerSession session)
            {
                lock (this)
                {
                    isLoaded = true;
                    loadFailed = false;
                    List<MiSession.Symbol> modules = session.ListModules();
                    if (modules != null)
                        breakpoints = modules;
                }
            }

            /// <summary>
            /// A request without an address or a file path marks the list as failed, so the next
            /// StartLoadingInBackground reloads it in full. An enabled request adds a symbol; any
            /// other request removes every entry that matches its address or its path.
            /// </summary>
            public void UpdateLibraryList(BreakpointRequest2 request)
            {
                if (request == null)
                    return;

                if (request.Address.HasValue && request.Function != null)
                {
                    lock (breakpoints)
                    {
                        if (request.IsEnabled)
                        {
                            MiSession.Symbol symbol = request.Position;
                            if (symbol == null)
                            {
                                symbol = new MiSession.Symbol();
                                symbol.FileName = request.Function;
                                // The symbol name is the text after the last slash or backslash.
                                // For example, "/usr/lib/libc.so.6" gives "libc.so.6", and a path
                                // with no separator is used as it stands.
                                int index = symbol.FileName.LastIndexOfAny(new[] { '\\', '/' });
                                if (index == -1)
                                    symbol.Name = symbol.FileName;
                                else
                                    symbol.Name = symbol.FileName.Substring(index + 1);
                                if (request.EndAddress.HasValue)
                                    symbol.Length = request.EndAddress.Value;
                                symbol.Address = request.Address.Value;
                                symbol.IsFunction = request.IsPending;
                                symbol.Language = request.File;
                            }
                            breakpoints.Add(symbol);
                            return;
                        }

                        // Stepping i back after RemoveAt makes the next pass look at the element
                        // that moved into the freed position, so two matching entries in a row are
                        // both removed.
                        for (int i = 0; i < breakpoints.Count; i++)
                        {
                            if (breakpoints[i].Address == request.Address.Value || breakpoints[i].FileName == request.Function)
                                breakpoints.RemoveAt(i--);
                        }
                    }
                }
                else
                    loadFailed = true;
            }

            /// <summary>
            /// The list reference is read once and then locked, so a list swapped in by Attach does
            /// not change the list being searched. The first entry with an equal FileName is
            /// returned.
            /// </summary>
            public override MiSession.Symbol FindBreakpointByPath(string path)
            {
                List<MiSession.Symbol> list = breakpoints;
                if (list == null)
                    return null;

                lock (list)
                {
                    foreach (MiSession.Symbol symbol in list)
                    {
                        if (symbol.FileName == path)
                            return symbol;
                    }
                }
                return null;
            }

            /// <summary>
            /// Returns the first library whose range contains the address, or null if none does or
            /// the list is not loaded yet.
            /// </summary>
            public override MiSession.Symbol FindBreakpointByAddress(ulong address)
            {
                List<MiSession.Symbol> list = breakpoints;
                if (list == null)
                    return null;

                lock (list)
                {
                    foreach (MiSession.Symbol symbol in list)
                    {
                        if (symbol.Contains(address))
                            return symbol;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Publishes an already issued breakpoint command to the manager for its whole lifetime.
        /// The next AddBreakpoint takes it over and uses its recorded reply in place of sending a
        /// new command. Dispose clears the field again.
        /// </summary>
        private class PendingCommandScope : IDisposable
        {
            private BreakpointManager manager;
            private GdbSession.BreakpointEventArgs request;

            public PendingCommandScope(BreakpointManager manager, GdbSession.BreakpointEventArgs request)
            {
                this.manager = manager;
                Interlocked.Exchange(ref this.manager.pendingCommand, this);
                this.request = request;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref manager.pendingCommand, null);
            }

            public MiRecord GetResponse()
            {
                return request.Record;
            }
        }

        /// <summary>
        /// One resolved address of a breakpoint. Number is GDB's location number, such as "2.1", or
        /// null when the reply gave none; ApplyEnabledState falls back to the whole breakpoint in
        /// that case.
        /// </summary>
        public class BreakpointLocation2
        {
            public readonly ulong Address;
            public readonly string Number;
            public object Tag;
            public bool Enabled;

            public BreakpointLocation2(ulong address, string number = null)
            {
                Address = address;
                Number = number;
            }

            /// <summary>
            /// Formats as lowercase hex with a "0x" prefix; for example, address 6699 prints as
            /// "0x1a2b".
            /// </summary>
            public override string ToString()
            {
                return string.Format("0x{0:x}", Address);
            }
        }
    }
}
