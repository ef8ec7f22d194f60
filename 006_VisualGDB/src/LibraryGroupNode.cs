/*
 * Two build-request records: a library group keyed "arduino:libraries", which the libraries folder
 * uses as its path, and an error record keyed "arduino:exception" carrying the load exception.
 */
using System;

class LibraryGroupNode : BuildRequest3
{
    public LibraryItem[] Packages;

    public LibraryGroupNode(LibraryItem[] packages)
    {
        Packages = packages;
    }

    public string UniqueID
    {
        get { return "arduino:libraries"; }
    }
}

class LibraryListNode : BuildRequest3
{
    public readonly Exception Error;

    public LibraryListNode(Exception error)
    {
        Error = error;
    }

    public string UniqueID
    {
        get { return "arduino:exception"; }
    }
}
