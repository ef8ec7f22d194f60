/// <summary>
/// One file copy handed to a file copier (IFileCopier.CopyFile). No copier or caller reads
/// anything from it yet.
/// </summary>
public class FileCopyOperation
{
}
