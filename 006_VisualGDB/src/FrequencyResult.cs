/// <summary>
/// What IFrequencyCounter.Compute finds for a text: how many of its characters were counted in
/// the frequency table, and whether that count went over the limit it was checked against.
/// </summary>
internal struct FrequencyResult
{
    public uint Total;
    public bool LimitExceeded;

    public FrequencyResult(uint total, uint limit)
    {
        Total = total;
        LimitExceeded = total > limit;
    }
}
