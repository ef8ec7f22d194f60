/// <summary>
/// Makes the accessor that reads a trace node's value within the given read context (e.g. an
/// offset into the parent structure, or an element of a dynamic array).
/// </summary>
public delegate ValueLocation NodeAccess(ReadContext context);
