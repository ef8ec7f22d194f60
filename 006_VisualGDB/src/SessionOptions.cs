/// <summary>
/// Plain field bag of a title, host name, address and three flags.
/// </summary>
public class SessionOptions
{
    public string Title;
    public string HostName;
    public string Address;
    public bool AutoConnect;
    public bool KeepAlive;
    public bool Verbose;
}
