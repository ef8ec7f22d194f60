/// <summary>
/// File operations that the IDE's source control must be asked about.
/// </summary>
public enum SccFileOperation
{
	Add,
	Rename,
	Delete,
}
