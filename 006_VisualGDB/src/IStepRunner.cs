/// <summary>
/// Runs one step against a console session.
/// </summary>
internal interface IStepRunner {
    void RunStep(ConsoleSession session);
}
