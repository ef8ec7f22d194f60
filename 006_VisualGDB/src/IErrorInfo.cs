/// <summary>
/// An entry found on disk: Title is its full path; IsFatal marks an entry that came from a
/// reference location and is therefore not to be overwritten; Details is the description the
/// entry gives of itself (null when it gives none).
/// </summary>
public interface IErrorInfo
{
	string Title { get; }
	bool IsFatal { get; }
	string Details { get; }
}
