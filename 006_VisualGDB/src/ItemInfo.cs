/// <summary>
/// What an add-items request of the project tree carries beside the files and the target folder.
/// The project kinds' edit operations take it and pass it on; none of them reads anything from
/// it yet, so it holds nothing of its own.
/// </summary>
internal class ItemInfo
{
}
