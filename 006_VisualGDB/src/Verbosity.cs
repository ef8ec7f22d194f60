/// <summary>
/// Four verbosity levels from Quiet (0) to Detailed (3), rising in order.
/// </summary>
public enum Verbosity : int {
    Quiet = 0,
    Minimal = 1,
    Normal = 2,
    Detailed = 3,
}
