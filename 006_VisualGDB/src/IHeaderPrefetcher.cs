/// <summary>
/// A build task that can show or prepare the include directories about to be downloaded from a
/// remote host before the download starts (so its progress lists them up front).
/// </summary>
internal interface IHeaderPrefetcher
{
    void Prefetch(string[] directories);
}
