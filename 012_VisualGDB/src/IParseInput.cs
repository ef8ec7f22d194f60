/// <summary>
/// Input of a parse request: the buffer, the position and the reason for parsing.
/// </summary>
public interface IParseInput
{
}
