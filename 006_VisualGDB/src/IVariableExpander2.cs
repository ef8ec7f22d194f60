/// <summary>
/// Receives the build variables that project settings define. A value may refer to variables added
/// before it, as in "$(ProjectDir)/src".
/// </summary>
public interface IVariableExpander2
{
    void AddVariable(string name, string value);
}
