namespace BSPEngine
{
	/// <summary>
	/// An outside tool that a project importer runs to regenerate a project (e.g. a vendor's
	/// configurator); the import service locates it by ID.
	/// </summary>
	public struct ProjectReconfigurationTool
	{
		public string ID;
		public string UserFriendlyName;

		public override string ToString() => UserFriendlyName ?? ID;
	}
}
