/// <summary>
/// Sets a flag that may be true, false or null, or clears the flags.
/// </summary>
internal interface IFlagHolder
{
    void SetFlag(bool? value);

    void ClearFlags();
}
