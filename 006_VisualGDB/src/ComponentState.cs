/// <summary>
/// The state the ESP-IDF component manager keeps with a code model: the components it added
/// itself (by directory name), which the ESP-IDF tree lists with the custom components.
/// </summary>
internal class ComponentState : CMakeSubsystemBase.ProjectState
{
	public string[] Model;
}
