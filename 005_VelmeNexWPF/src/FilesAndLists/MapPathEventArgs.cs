/*
 * Carries one path through a mapping pass, together with its direction and the options a mapper
 * should honour.
 */
using System;

namespace VelmeNex.WPF.FilesAndLists
{
	public class MapPathEventArgs : EventArgs
	{
		public PathMapDirection Direction;
		public string Path;
		public string RelatedVariableNames;
		public bool UseRelativePath;
		public IFSAccessor TargetMachineAccessor;
		/// <summary>
		/// True when any bit of type is set in AllowedTransformations.
		/// </summary>
		public bool IsSubstitutionAllowed(AutoPathTransformationTypes type) => (AllowedTransformations & type) != 0;
		public AutoPathTransformationTypes AllowedTransformations = AutoPathTransformationTypes.SubstituteVariables;
	}
}
