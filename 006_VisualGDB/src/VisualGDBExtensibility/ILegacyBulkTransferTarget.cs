namespace VisualGDBExtensibility
{
	/// <summary>
	/// A target that packs a folder into an archive on its side and brings the archive back.
	/// </summary>
	public interface ILegacyBulkTransferTarget
	{
		void CreateAndRetrieveTarball(string remoteDirectory, string remoteArchive, string localArchive, ILongOperationCallbacks callbacks);
	}
}
