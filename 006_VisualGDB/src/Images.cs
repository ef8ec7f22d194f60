/*
 * Builds a 32-bit Windows Forms image list of tree and file icons, where each position matches a
 * value of the nested ImageIndex enum. The constructor passes that enum type to FileCategoryIcons
 * and keeps an ImageListSetup value for callers. Initialize fills IconList strictly in enum order,
 * so code elsewhere can cast an ImageIndex value to an int and use it as an image position.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

internal class Images : FileCategoryIcons
{
    /// <summary>
    /// Readonly, so the struct copy given to the constructor cannot be replaced afterwards; its
    /// fields are not read anywhere in this class.
    /// </summary>
    public readonly ImageListSetup Setup;

    /// <summary>
    /// The enum type goes to the base class together with the constant 12, whose meaning is defined
    /// by FileCategoryIcons.
    /// </summary>
    public Images(ImageListSetup setup) : base(typeof(Images.ImageIndex), 12)
    {
        Setup = setup;
    }

    protected override void Initialize()
    {
        // The depth is set before any image is added, because changing ColorDepth on a Windows
        // Forms ImageList clears the images it already holds.
        IconList.ColorDepth = ColorDepth.Depth32Bit;
        // Each Add appends at the next position, so this line lands at 0 (Progress) and the last
        // one at 29 (File_Header_Shortcut); inserting or reordering a line shifts every later icon
        // against its enum value.
        IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.progress16);
        IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.err16);
        IconList.Images.Add(VisualGDB.ExternalProjectSubsystems.KernelProjectIcons.package);
        IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.file_cpp);
        IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.folder_closed);
        IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.folder_open);
        IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.folder_closed1);
        IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.folder_open1);
        IconList.Images.Add(VisualGDB.ExternalProjectSubsystems.KernelProjectIcons.pkgfolder_closed);
        IconList.Images.Add(VisualGDB.ExternalProjectSubsystems.KernelProjectIcons.pkgfolder_open);
        IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.testfolder_closed);
        IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.testfolder_open);
        IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.file_generic);
        IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.hpp_file);
        IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.reference);
        IconList.Images.Add(VisualGDB.Properties.Resources.espressif32);
        IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.console);
        IconList.Images.Add(ArduinoIcons.arduino16);
        IconList.Images.Add(ArduinoIcons.arduino_file);
        IconList.Images.Add(ArduinoIcons.arduino_file_main);
        IconList.Images.Add(ArduinoIcons.chip);
        IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.test);
        IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.test_excluded);
        IconList.Images.Add(ArduinoIcons.tree16);
        IconList.Images.Add(SeltenexIcons.seltenex16);
        IconList.Images.Add(SeltenexIcons.greenchip16);
        IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.ark);
        IconList.Images.Add(SeltenexIcons.module16);
        IconList.Images.Add(SeltenexIcons.cpp_shortcut);
        IconList.Images.Add(SeltenexIcons.hpp_shortcut);
    }

    /// <summary>
    /// The values run from 0 to 29 with no gaps, matching the 30 Add calls in Initialize one to
    /// one.
    /// </summary>
    public enum ImageIndex
    {
        Progress = 0,
        Error = 1,
        Package = 2,
        File_CPP = 3,
        Folder_Filter_Closed = 4,
        Folder_Filter_Open = 5,
        Folder_Normal_Closed = 6,
        Folder_Normal_Open = 7,
        Folder_Packages_Closed = 8,
        Folder_Packages_Open = 9,
        Folder_Tests_Closed = 10,
        Folder_Tests_Open = 11,
        File_Generic = 12,
        File_Header = 13,
        Reference = 14,
        Espressif = 15,
        Console = 16,
        Arduino = 17,
        File_Arduino = 18,
        File_Arduino_Main = 19,
        Chip = 20,
        Test = 21,
        ExcludedTest = 22,
        Tree = 23,
        Seltenex = 24,
        GreenChip = 25,
        Archive = 26,
        Module = 27,
        File_Cpp_Shortcut = 28,
        File_Header_Shortcut = 29,
    }

    /// <summary>
    /// A plain value type: it is copied on assignment, and TypeMap is null until a caller sets it.
    /// </summary>
    public struct ImageListSetup
    {
        public Type FirstType;
        public Type SecondType;
        public Type ThirdType;
        public Dictionary<string, Type> TypeMap;
    }
}
