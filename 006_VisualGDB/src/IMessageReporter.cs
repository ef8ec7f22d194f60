/// <summary>
/// Where a threaded task (TaskFactory) sends the messages its worker reports while it runs, with
/// their optional details.
/// </summary>
public interface IMessageReporter
{
	void ReportMessage(string message, MessageDetails details);
}
