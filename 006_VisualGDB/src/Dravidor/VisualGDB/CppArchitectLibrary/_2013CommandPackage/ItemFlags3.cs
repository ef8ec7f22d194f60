/*
 * Holds a pair of selection and visibility flags. AllEnabled sets both, while a default value
 * leaves both false.
 */
namespace Dravidor.VisualGDB.CppArchitectLibrary._2013CommandPackage
{
    public struct ItemFlags3
    {
        public static readonly ItemFlags3 AllEnabled = new ItemFlags3() { IsSelected = true, IsVisible = true };

        public bool IsSelected;
        public bool IsVisible;
    }
}
