/// <summary>
/// Why a target is about to be written (ITargetWriter.WriteTarget): the backend makes sure the
/// target's definition can be edited before items are added to it.
/// </summary>
public enum ChangeInfo
{
	/// <summary>Files or folders are about to be added to the target.</summary>
	Added,
}
