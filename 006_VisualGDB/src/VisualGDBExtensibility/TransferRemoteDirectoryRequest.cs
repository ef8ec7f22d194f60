namespace VisualGDBExtensibility
{
	public struct TransferRemoteDirectoryRequest
	{
		/// <summary>
		/// True copies the local folder to the target, false the other way.
		/// </summary>
		public bool Upload;
		public string RemoteDirectory;
		public string LocalDirectory;
	}
}
