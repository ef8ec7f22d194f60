/// <summary>
/// Anything that can return a description string on request.
/// </summary>
internal interface IHasDescription
{
    string GetDescription();
}
