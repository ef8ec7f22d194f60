/// <summary>
/// Six mutable static integer codes; each stays zero until some code assigns it.
/// </summary>
internal class ExitCodes2
{
    public static int Code1;
    public static int Code2;
    public static int Code3;
    public static int Code4;
    public static int Code5;
    public static int Code6;
}
