namespace BSPEngine
{
	/// <summary>
	/// Where an imported BSP was registered: the registry value (ID) under the target's subkey.
	/// </summary>
	public class ImportedBSPTag
	{
		public string ID;
		public string Target;
	}
}
