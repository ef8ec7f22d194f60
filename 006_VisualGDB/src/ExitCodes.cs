/// <summary>
/// Two negative exit codes as constants: Failure is -2 and NotApplicable is -1.
/// </summary>
internal static class ExitCodes {
    public const int Failure = -2;
    public const int NotApplicable = -1;
}
