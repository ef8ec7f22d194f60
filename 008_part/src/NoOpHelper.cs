/// <summary>
/// Provides one static method with an empty body; calling it does nothing.
/// </summary>
static class NoOpHelper
{
    public static void DoNothing() { }
}
