/// <summary>
/// State shared by all build instances of the process (BuildInstanceBase.SharedState); nothing
/// reads members of it yet.
/// </summary>
internal class TypeRegistrar
{
}
