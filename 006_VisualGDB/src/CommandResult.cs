/// <summary>
/// Pairs a command's output text with whether it succeeded; a default value has a null Output and a
/// false Succeeded.
/// </summary>
public struct CommandResult {
    public string Output;
    public bool Succeeded;
}
