/// <summary>Called before the session resumes the target; isStep tells a step from a continue.</summary>
public delegate void CommandInterceptHandler(GdbSession session, bool isStep);
