/// <summary>
/// Six consecutive codes from First (65) to Sixth (70); none is zero, so a default value matches no
/// member.
/// </summary>
public enum ErrorCode : int {
    First = 65,
    Second = 66,
    Third = 67,
    Fourth = 68,
    Fifth = 69,
    Sixth = 70,
}
