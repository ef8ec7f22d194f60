/// <summary>
/// The code engine of one project, as the components that only need to know it is one (and not
/// which kind) refer to it.
/// </summary>
internal interface y22
{
}
