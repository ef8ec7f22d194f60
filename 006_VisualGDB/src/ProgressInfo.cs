/// <summary>
/// Progress of a synchronization as the sync engine reports it to its log host.
/// </summary>
public struct ProgressInfo
{
    public long Completed;
    public long Total;
    public string Message;

    /// <summary>
    /// Share of the work done, from 0 to 1; -1 when the total is not known yet.
    /// </summary>
    public double Fraction
    {
        get
        {
            if (Total <= 0)
                return -1;
            return (double)Completed / Total;
        }
    }
}
