/*
 * Serializes outgoing transfers per destination, comparing destination names case-insensitively,
 * unless settings allow simultaneous transfers. BeginTransfer blocks until the destination's mutex
 * is free and returns a lease whose Dispose releases it; null means no gating applies.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MeldeTia.Tools;

public class OutgoingTransferGate
{
Dictionary<string, TransferSlot> _mutexes = new Dictionary<string, TransferSlot>(StringComparer.InvariantCultureIgnoreCase);

class TransferSlot
{
public Mutex Guard = new Mutex();
}

class TransferLease : IDisposable
{
TransferSlot _slot;
public TransferLease(TransferSlot mutex)
{
_slot = mutex;
}
public void Dispose()
{
// Exchange clears the slot so that repeated Dispose calls release only once; because the lock is a
// Mutex, this must run on the thread that called BeginTransfer.
Interlocked.Exchange(ref _slot, null)?.Guard.ReleaseMutex();
}
}

public IDisposable BeginTransfer(string dest, WaitHandle cancel, string fileName)
{
if (string.IsNullOrEmpty(dest) || HostHelpers.AppServices.AppSettings.Common.SSH.AllowSimultaneousOutgoingTransfers)
return null;
TransferSlot slot;
lock(_mutexes)
slot = _mutexes.GetOrInsertNew(dest);

if(!slot.Guard.WaitOne(200))
{
Logger.TraceLog.WriteLine("Outgoing transfer of " + fileName + " to " + dest + " is waiting for previous transfers to complete...");
// Nulls are removed after the guard, so index 0 is always the guard; with no cancel handle the
// wait is unbounded.
int result = WaitHandle.WaitAny(new WaitHandle[] { slot.Guard, cancel }.WhereNotNullArray());
if (result != 0)
throw new OperationCanceledException();
}

return new TransferLease(slot);

}
}
