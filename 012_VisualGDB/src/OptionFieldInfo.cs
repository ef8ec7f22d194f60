/// <summary>
/// What an options page keeps about one of its fields besides the field itself.
/// </summary>
public class OptionFieldInfo
{
}
