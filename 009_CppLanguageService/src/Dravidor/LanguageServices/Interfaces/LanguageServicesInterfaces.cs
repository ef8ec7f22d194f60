/*
 * Declares a selectable item with an icon and text, and the parse reason codes.
 */
namespace Dravidor.LanguageServices.Interfaces
{
    public interface ISimpleSelectableEntity
    {
        System.Windows.Media.Imaging.BitmapImage Icon { get; }
        string Text { get; }
    }

    public enum ParseReasonWrapper : int
    {
        None = 0,
        MemberSelect = 1,
        HighlightBraces = 2,
        /// <summary>
        /// 3 equals MemberSelect|HighlightBraces, yet the enum is not [Flags] and runs on
        /// sequentially, so 5 is Check.
        /// </summary>
        MemberSelectAndHighlightBraces = 3,
        MatchBraces = 4,
        Check = 5,
        CompleteWord = 6,
        DisplayMemberList = 7,
        QuickInfo = 8,
        MethodTip = 9,
        Autos = 10,
        CodeSpan = 11,
        Goto = 12,
    }
}
