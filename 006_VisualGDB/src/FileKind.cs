/// <summary>
/// File categories, with Unknown as zero and so as the default.
/// </summary>
internal enum FileKind : int {
    Unknown = 0,
    Source = 1,
    Header = 2,
    Binary = 3,
}
