namespace GalleRio
{
	public interface IMSBuildConfiguration : IVCConfiguration
	{
		#region Interfaces specific to native configuration part
		/// <summary>
		/// The other setters below also erase their option when given null.
		/// </summary>
		string IncludeDirectories { get; set; }//passing NULL will erase the option.
		string PreprocessorMacros { get; set; }//passing NULL will erase the option.
		string AdditionalDependencies { get; set; }//passing NULL will erase the option.
		string AdditionalLibraryDirectories { get; set; } //passing NULL will erase the option.
		string DebugDirectory { get; set; }
		#endregion

		void SetBasicSettings(bool isDebug);
	}
}
