/// <summary>
/// What raised an exception stop: a signal received by the program, or a catchpoint.
/// </summary>
public enum ExceptionKind
{
    Signal,
    Catchpoint,
}
