/// <summary>
/// What an action handler (IActionHandler) reports its state through while it runs between
/// Begin and Finish. No caller reads anything from it yet.
/// </summary>
internal class StatusUpdate
{
}
