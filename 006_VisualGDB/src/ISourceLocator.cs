/*
 * Gives a file-and-line location for a debug struct member.
 */
using VisualGDBExtensibility;

public interface ISourceLocator
{
	FileAndLine GetLocation(DataType.DebugStructType.DebugStructMember member);
}
