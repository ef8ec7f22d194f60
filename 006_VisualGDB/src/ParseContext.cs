using System.Collections.Generic;

/// <summary>
/// What message matchers carry from one build output line to the next: the "included from"
/// locations and the notes seen before the message that they belong to. A matcher that needs more
/// keeps a derived context in its place.
/// </summary>
internal class ParseContext
{
    public List<SourceLocation4> InclusionLocations;
    public List<MessageNote> AdditionalChainHead;
}
