/// <summary>
/// A target whose memory can be reached while it runs (live memory): Start brings the evaluator
/// up once, Write puts bytes into target memory at an address.
/// </summary>
public interface EvaluationResult
{
	void Start();
	void Write(ulong address, byte[] data);
}
