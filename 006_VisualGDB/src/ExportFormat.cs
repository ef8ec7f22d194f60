/// <summary>
/// Plain export formats, not flags; Default is the zero value.
/// </summary>
public enum ExportFormat : int {
    Default = 0,
    Text = 1,
    Binary = 2,
    Compressed = 3,
    Xml = 4,
}
