/// <summary>
/// A one-way flag: after MarkCompleted is called, IsCompleted stays true, and nothing resets it.
/// </summary>
internal class CompletionFlag
{
    private bool _Completed;

    public bool IsCompleted
    {
        get
        {
            return _Completed;
        }
    }

    public void MarkCompleted()
    {
        _Completed = true;
    }
}
