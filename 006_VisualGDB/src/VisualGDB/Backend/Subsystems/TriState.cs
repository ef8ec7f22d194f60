/*
 * A three-valued flag whose default zero value is Unknown rather than False.
 */
namespace VisualGDB.Backend.Subsystems
{
    public enum TriState
    {
        Unknown,
        False,
        True,
    }
}
