/// <summary>
/// Refreshable status with a busy flag and status text.
/// </summary>
internal interface IStatusSource
{
    void Refresh();

    bool IsBusy
    {
        get;
    }

    string StatusText
    {
        get;
    }
}
