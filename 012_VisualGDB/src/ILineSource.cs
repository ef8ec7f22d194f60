/// <summary>
/// Source of the text lines that the colorizer's tokenizer reads.
/// </summary>
public interface ILineSource : ITokenSource
{
}
