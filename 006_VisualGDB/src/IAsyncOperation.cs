/// <summary>
/// Opens a CommandScope through Begin, exclusive or not, and offers a parameterless Complete.
/// </summary>
public interface IAsyncOperation
{
	CommandScope Begin(bool exclusive);
	void Complete();
}
