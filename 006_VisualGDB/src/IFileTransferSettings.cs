/// <summary>
/// Exposes the file transfer masks as one string.
/// </summary>
internal interface IFileTransferSettings {
    string FileTransferMasks { get; }
}
