namespace VisualGDB
{
	/// <summary>
	/// Names under which the add-in's preferences are stored.
	/// </summary>
	public static class PreferenceKeys
	{
		/// <summary>The keys under which the windows' places are remembered.</summary>
		public static class WindowKeys
		{
			public const string ConfigurationManagerKey = "ConfigurationManager";
			public const string EditFrameworkPropertiesWindow = "EditFrameworkProperties";
			public const string ErrorRepairWindow = "ErrorRepair";
			public const string KernelSymbolManagerWindow = "KernelSymbolManager";
			public const string NewStorageWindowLocation = "NewStorage";
			public const string QemuVMList = "QemuVMList";
			public const string RefactorScript = "RefactorScript";
			public const string VMSettings = "VMSettings";
		}
	}

}
