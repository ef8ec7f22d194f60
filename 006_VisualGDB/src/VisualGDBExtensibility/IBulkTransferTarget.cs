namespace VisualGDBExtensibility
{
	/// <summary>
	/// A target that copies whole folders itself.
	/// </summary>
	public interface IBulkTransferTarget
	{
		void TransferDirectory(TransferRemoteDirectoryRequest request, ILongOperationCallbacks callbacks);
	}
}
