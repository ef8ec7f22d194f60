/// <summary>
/// Describes one package to fetch: its name, source URL and the directory to unpack it into.
/// </summary>
public struct ArduinoPackageDownload
{
public string PackageName;
public string Url;
public string TargetDirectory;

public override string ToString()
{
return Url + " => " + TargetDirectory;
}
}
