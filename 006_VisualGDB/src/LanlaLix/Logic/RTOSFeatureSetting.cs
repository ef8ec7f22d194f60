using LanlaLix.Logic;
using GalleRio;

namespace LanlaLix.Logic
{
	/// <summary>
	/// Enables or disables one analysis feature, matched by FeatureID against AnalysisFeature.ID.
	/// </summary>
	public struct RTOSFeatureSetting
	{
		public string FeatureID;
		public bool Enabled;
	}
}
