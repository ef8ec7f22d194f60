/// <summary>Called when a command waits for more input lines (the debugger's "&gt;" prompt).</summary>
public delegate void PendingCommandHandler(GdbSession session, string command, IOutputChannel channel);
