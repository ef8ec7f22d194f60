/*
 * Stops the target by sending exec-interrupt through the session, adding -a for all threads when
 * the session is in non-stop mode.
 */
#nullable disable
public class InterruptCommand : AsyncStopHandler
{
  private GdbSession session;

  public InterruptCommand(GdbSession session) => this.session = session;

  public bool IsEnabled => true;

  public bool Execute(IConnection connection, bool flag)
  {
    string command = "0-exec-interrupt";
    if (this.session.IsNonStopMode)
      command += " -a";
    this.session.SendCommandWhenReady(command, true, false);
    // Outside async mode, the connection is also opened after the command is sent.
    if (!this.session.IsAsyncMode)
      connection.TryOpen();
    return true;
  }
}
