/// <summary>
/// The services a package list hands to the commands of its items. The list only keeps them for
/// the views built on it; nothing is called through them yet.
/// </summary>
interface CommandServices
{
}
