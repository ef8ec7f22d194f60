/*
 * An in-progress edit of one run, where HandleKey can shift the caller's offset through its ref
 * argument.
 */
namespace AlviVia
{
	public interface IPendingBlockEdit
	{
		string AlignedText { get; }
		void HandleKey(char key, ref int offsetInRun);
		ulong RunAddress { get; }
	}
}
