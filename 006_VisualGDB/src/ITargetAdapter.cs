/// <summary>
/// Gives a target writer and names a target, optionally qualified.
/// </summary>
internal interface ITargetAdapter<TargetType> {
    ITargetWriter<TargetType> Handler { get; }
    string GetTargetName(TargetType target, string name, bool qualified);
}
