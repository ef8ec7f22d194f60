using LanlaLix.Logic;
using GalleRio;

namespace GalleRio
{
	/// <summary>Describes nature of package source.</summary>
	public enum PackageSourceType
	{
		/// <summary>Local installation</summary>
		Installed,
		/// <summary>Online repository</summary>
		Available,
		/// <summary>Scripts which update the IDE itself</summary>
		Update
	}

	/// <summary>
	/// Lets the view tell "nothing loaded yet" apart from "no items".
	/// </summary>
	public enum PackageListState
	{
		Normal,
		/// <summary>Empty for whatever reason</summary>
		Empty,
		Loading
	}
}
