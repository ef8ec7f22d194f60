namespace LanlaLix.Logic
{
	/// <summary>
	/// Whether one analysis feature of the RTOS found in the program (e.g. thread switch
	/// tracking) is on; the feature names come from the RTOS profile, only the ID is stored.
	/// </summary>
	public class RTOSFeatureSetting
	{
		public string FeatureID;
		public bool Enabled;
	}
}
