/// <summary>
/// Five named negative integer constants, each name stating its own value.
/// </summary>
class ErrorCodes
{
  public const int ErrorMinus18 = -18;
  public const int ErrorMinus37 = -37;
  public const int ErrorMinus43 = -43;
  public const int ErrorMinus19 = -19;

  public const int ErrorMinus16 = -16;
}
