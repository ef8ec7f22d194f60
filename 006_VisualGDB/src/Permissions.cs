/// <summary>
/// Power-of-two permission values from None up to Admin, combinable bitwise.
/// </summary>
public enum Permissions
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Delete = 8,
    Admin = 16,
}
