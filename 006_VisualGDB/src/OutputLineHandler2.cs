/// <summary>
/// Receives one line of a tool's or a transfer's output together with its kind (error, warning,
/// info, raw...).
/// </summary>
public delegate void OutputLineHandler2(string text, VisualGDB.Backend.OutputLineType type);
