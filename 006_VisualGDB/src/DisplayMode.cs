/// <summary>
/// Display modes Default, Fast and Full, numbered zero to two.
/// </summary>
public enum DisplayMode
{
    Default = 0,
    Fast = 1,
    Full = 2,
}
