/*
 * Carries a path being mapped in a given direction between remote and local forms, along with the
 * transformations a handler may apply and the target machine's accessor.
 */
using System;
using System.IO;

namespace VelmeNex.WPF.FilesAndLists
{
    public class MapPathEventArgs : EventArgs
    {
        public PathMapDirection Direction;
        public string Path;
        public AutoPathTransformationTypes AllowedTransformations = AutoPathTransformationTypes.SubstituteVariables;

        public bool IsSubstitutionAllowed(AutoPathTransformationTypes type)
        {
            // Flags test: the result is true when any bit of type is allowed. By default only
            // SubstituteVariables passes.
            return (AllowedTransformations & type) != 0;
        }

        public string RelatedVariableNames;
        public bool UseRelativePath;
        public IFSAccessor TargetMachineAccessor;

        /// <summary>
        /// RemoteToLocal reduces the file path to its folder, e.g. C:\x\a.c becomes C:\x. Any other
        /// direction appends fileName, e.g. C:\x with a.c becomes C:\x\a.c.
        /// </summary>
        public void DoDirectoryTransform(string fileName)
        {
            if (Direction == PathMapDirection.RemoteToLocal)
                Path = System.IO.Path.GetDirectoryName(Path);
            else
                Path = System.IO.Path.Combine(Path, fileName);
        }
    }
}
