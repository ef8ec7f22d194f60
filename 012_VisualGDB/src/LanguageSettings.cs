/// <summary>
/// The language-related settings the IDE host keeps for the add-in's windows.
/// </summary>
public class LanguageSettings
{
}
