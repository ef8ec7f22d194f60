/// <summary>
/// Runs a command with its arguments on a target and hands back the session that collects its
/// output (as TargetController.OpenSession does).
/// </summary>
public delegate void MessageHandler(string command, string arguments, ref ILogSession session);
