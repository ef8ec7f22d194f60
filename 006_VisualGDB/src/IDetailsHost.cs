/// <summary>
/// Something that owns the details of a project context (its components, its debug session
/// commands); implemented by the project contexts.
/// </summary>
internal interface IDetailsHost
{
}
