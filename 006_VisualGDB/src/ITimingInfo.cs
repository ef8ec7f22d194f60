/// <summary>
/// Timing point exposing a numeric form and a label, and measuring the milliseconds elapsed from
/// another point.
/// </summary>
internal interface ITimingInfo
{
    object AsNumber
    {
        get;
    }

    string TimeLabel
    {
        get;
    }

    double MillisecondsElapsedFrom(ITimingInfo other);
}
