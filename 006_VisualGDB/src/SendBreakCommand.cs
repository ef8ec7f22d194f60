/// <summary>
/// Stops the target by asking the terminal session to send a break; without a session, Execute
/// returns false.
/// </summary>
public class SendBreakCommand : AsyncStopHandler
{
  private ITerminalSession session;

  public bool Execute(IConnection connection, bool flag)
  {
    if (this.session == null)
      return false;
    return this.session.SendBreak();
  }

  public bool IsEnabled => true;

  public SendBreakCommand(ITerminalSession session) => this.session = session;
}
