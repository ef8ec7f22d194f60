/// <summary>
/// Project kind, with Unknown as the zero default, then Native and Managed.
/// </summary>
public enum ProjectKind : int {
    Unknown = 0,
    Native = 1,
    Managed = 2,
}
