/// <summary>
/// The record of the completion commits made in this source (the async completion's commit
/// manager opens one session per commit).
/// </summary>
internal partial class CodeSource
{
	internal readonly ManualActionInfo manualActionInfo = new ManualActionInfo();
}
