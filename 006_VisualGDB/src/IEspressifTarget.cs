/// <summary>
/// A target node of an ESP-IDF project; such targets can hold nested targets.
/// </summary>
public interface IEspressifTarget
{
}
