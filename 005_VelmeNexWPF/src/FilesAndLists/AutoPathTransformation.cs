using Microsoft.Win32;
using System;
using System.Windows;

namespace VelmeNex.WPF.FilesAndLists
{
    /// <summary>
    /// Types of automatic path transformations to use in the BrowseButton and AutoPathTextBox elements.
    /// </summary>
    [Flags]
    public enum AutoPathTransformationTypes
    {
        /// <summary>
        /// No transformation is applied; as a flags value, zero also means no bits are set, so test
        /// it with equality rather than HasFlag, which is always true for zero.
        /// </summary>
        None = 0,

        /// <summary>
        /// Substitute variables in the path.
        /// </summary>
        SubstituteVariables = 1,      
        
        /// <summary>
        /// Substitute the sysroot in the path.
        /// </summary>
        SubstituteSysroot = 2,        
        
        /// <summary>
        /// Subsitute the sysroot and variables.
        /// </summary>
        SubstituteSysrootAndVariables = 3,  

        /// <summary>
        /// The default is to use only variable substitution.
        /// </summary>
        Default = SubstituteVariables,  
    }

    /// <summary>
    /// Direction in which the path mapping functor is to be invoked.
    /// </summary>
    public enum PathMapDirection
    {
        /// <summary>
        /// Invoked when the browse value must be commited to an AutoPathTextBox.
        /// </summary>
        BrowseToTextBox,
        
        /// <summary>
        /// Invoked when the vale must be read from the TextBox and placed in the BrowseButton.
        /// </summary>
        TextBoxToBrowse
    }

    /// <summary>
    /// Direction of a relative path transformation.
    /// </summary>
    public enum RelativePathTransformDirection
    {
        /// <summary>
        /// Used when converting an absolute path to a relative one.
        /// </summary>
        AbsoluteToRelative,

        /// <summary>
        /// Used when converting a relative path to an absolute one.
        /// </summary>
        RelativeToAbsolute
    }
}
