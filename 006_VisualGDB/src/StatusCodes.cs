/// <summary>
/// Nineteen mutable static integer codes shared across the program. They start at zero and hold
/// other values only after code assigns them; since they are public and not readonly, any code in
/// the assembly can change them.
/// </summary>
internal class StatusCodes
{
    public static int Code1;
    public static int Code2;
    public static int Code3;
    public static int Code4;
    public static int Code5;
    public static int Code6;
    public static int Code7;
    public static int Code8;
    public static int Code9;
    public static int Code10;
    public static int Code11;
    public static int Code12;
    public static int Code13;
    public static int Code14;
    public static int Code15;
    public static int Code16;
    public static int Code17;
    public static int Code18;
    public static int Code19;
}
