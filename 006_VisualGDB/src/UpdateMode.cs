/// <summary>
/// Three modes numbered 0 to 2: Auto, Manual and Always.
/// </summary>
public enum UpdateMode
{
    Auto = 0,
    Manual = 1,
    Always = 2,
}
