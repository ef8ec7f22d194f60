using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Stack of nested command scopes. CurrentScope is the innermost one, or null when the stack is
/// empty.
/// </summary>
class ParseTracker
{
  public class ScopeInfo
  {
    public readonly Guid commandSetId;
    public readonly uint commandId, flags;
    public readonly IntPtr owner, parent;
    public bool isActive;
    public PostCommandActions context;
    public char keyChar;
    public ScopeInfo(Guid commandSetId, uint commandId, uint flags, IntPtr owner, IntPtr parent)
    {
      this.commandSetId = commandSetId;
      this.commandId = commandId;
      this.flags = flags;
      this.owner = owner;
      this.parent = parent;
    }
  }
  class ScopeHandle : IDisposable
  {
    public readonly ScopeInfo info;
    private ParseTracker tracker;
    private int disposed;
    public ScopeHandle(ParseTracker tracker, ScopeInfo info)
    {
      this.tracker = tracker;
      this.info = info;
      this.tracker.scopes.Add(this);
    }
    public void Dispose()
    {
      // Only the first Dispose has an effect. It pops every scope above this one and then this
      // one, so disposing an outer scope also ends inner scopes still open.
      if (Interlocked.Exchange(ref disposed, 1) != 0)
        return;
      if (!tracker.scopes.Contains(this))
        return;
      while (tracker.scopes.Count > 0)
      {
        var last = tracker.scopes[tracker.scopes.Count - 1];
        tracker.scopes.RemoveAt(tracker.scopes.Count - 1);
        if (last == this)
          break;
      }
    }
  }
  List<ScopeHandle> scopes = new List<ScopeHandle>();
  public IDisposable PushScope(Guid commandSetId, uint commandId, uint flags, IntPtr owner, IntPtr parent)
  {
    var info = new ScopeInfo(commandSetId, commandId, flags, owner, parent);
    return new ScopeHandle(this, info);
  }

  public ScopeInfo CurrentScope()
  {
    int count = this.scopes.Count;
    if (count == 0)
      return null;
    return this.scopes[count - 1].info;
  }

  /// <summary>
  /// The actions queued for the innermost command scope while its command ran, removed from the
  /// scope so they are replayed once; null when there is no scope or nothing was queued.
  /// </summary>
  public PostCommandActions TakePendingActions()
  {
    var scope = CurrentScope();
    if (scope == null)
      return null;
    var actions = scope.context;
    scope.context = null;
    return actions;
  }

  /// <summary>
  /// What the editor does after a command has run (the view filter replays it): type a pending
  /// character, insert a new line, show parameter info, or skip the default post-processing.
  /// </summary>
  public class PostCommandActions
  {
    public char PendingChar;
    public ActionFlags Flags;
    public bool ShowParameterInfo;

    public struct ActionFlags
    {
      public bool InsertNewLine;
      /// <summary>Skips the rest of the post-processing of the command.</summary>
      public bool SkipDefault;
    }
  }
}
