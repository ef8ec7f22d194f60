/// <summary>
/// Holds a labelled timing report: a total tick count and an array of samples, each tagged with a
/// SampleKind and start and end ticks. ElapsedMsec divides the tick difference by 10000, so a
/// sample spanning 25,000,000 ticks reports 2500 msec.
/// </summary>
public struct TimingReport
{
    public struct TimingSample{public TimingReport.SampleKind SampleKind;public string SampleLabel;public ulong StartTicks;public ulong EndTicks;public int ElapsedMsec{get{return (int)((EndTicks - this.StartTicks)/10000);}}public override string ToString(){return string.Format("{0} ({1}) => {2} msec", this.SampleKind, SampleLabel, this.ElapsedMsec);}}
    public enum SampleKind: int
{
    Unknown = 0,
    Startup = 1,
    Handshake = 2,
    Transfer = 3,
    Verify = 4,
    Flash = 5,
    Finish = 6,
}
    public ulong TotalTicks;
    public int SampleCount;
    public string ReportLabel;
    public string ReportName;
    public TimingReport.TimingSample[] Samples;
}
