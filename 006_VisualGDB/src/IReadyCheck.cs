/// <summary>
/// Single check reporting whether something is ready.
/// </summary>
public interface IReadyCheck
{
    bool IsReady();
}
