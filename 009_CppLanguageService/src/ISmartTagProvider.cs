using GalleRio;

/// <summary>
/// A smart tag that the language service itself offers on the text and keeps in step with the
/// edits of the buffer, as opposed to tags that come from other sources.
/// </summary>
internal interface ISmartTagProvider : IUniversalSmartTag
{
}
