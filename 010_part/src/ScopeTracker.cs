/*
 * Keeps a stack of nested scopes: BeginScope pushes a ScopeInfo and returns a handle whose
 * disposal pops it. CurrentScope reports the innermost scope still open, or null when none is
 * open.
 */
using System;
using System.Collections.Generic;

internal class ScopeTracker {
    public System.IDisposable BeginScope(Guid id, uint length, uint attributes, IntPtr baseAddress, IntPtr limitAddress) {
        var item = new ScopeInfo(id, length, attributes, baseAddress, limitAddress);
        return new ScopeHandle(this, item);
    }

    public ScopeInfo CurrentScope() {
        var count = mStack.Count;
        if (count == 0) {
            return null;
        }

        return mStack[count - 1].Info;
    }

    private List<ScopeHandle> mStack = new List<ScopeHandle>();

    public class ScopeInfo {
        public readonly Guid Id;
        public readonly uint Length;
        public readonly uint Attributes;
        public readonly IntPtr BaseAddress;
        public readonly IntPtr LimitAddress;
        /// <summary>
        /// IsActive, Context and Mode are left unset by the constructor and are for callers to fill
        /// in.
        /// </summary>
        public bool IsActive;
        public ContextObject Context;
        public char Mode;

        public ScopeInfo(Guid id, uint length, uint attributes, IntPtr baseAddress, IntPtr limitAddress) {
            Id = id;
            Length = length;
            Attributes = attributes;
            BaseAddress = baseAddress;
            LimitAddress = limitAddress;
        }
    }

    private class ScopeHandle : IDisposable {
        public readonly ScopeInfo Info;
        private ScopeTracker mOwner;
        private int mDisposed;

        public ScopeHandle(ScopeTracker owner, ScopeInfo info) {
            mOwner = owner;
            Info = info;
            mOwner.mStack.Add(this);
        }

        public void Dispose() {
            // Interlocked.Exchange makes Dispose run its body once; later calls return at once.
            if (System.Threading.Interlocked.Exchange(ref mDisposed, 1) != 0) {
                return;
            }

            // Pops from the top down to and including this handle. A handle already popped by an
            // outer scope leaves the stack unchanged.
            if (!mOwner.mStack.Contains(this)) {
                return;
            }

            // Disposing an outer handle before inner ones pops the inner ones too: with A, B and C
            // open, disposing B removes C and B and leaves A on top.
            while (mOwner.mStack.Count > 0) {
                var removed = mOwner.mStack[mOwner.mStack.Count - 1];
                mOwner.mStack.RemoveAt(mOwner.mStack.Count - 1);
                if (removed == this) {
                    break;
                }
            }
        }
    }
}
