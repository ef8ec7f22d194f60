/// <summary>
/// One register of a register map, as the register views list it.
/// </summary>
public interface INamed2
{
}
