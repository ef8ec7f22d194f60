/// <summary>
/// Provides DoNothing, a static method whose empty body returns at once.
/// </summary>
static class NoOpUtilities
{
    public static void DoNothing()
    {
    }
}
