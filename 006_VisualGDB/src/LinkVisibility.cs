/*
 * Holds the CMake visibility keywords and checks whether a string is one of them.
 */
using System.CodeDom;
using System.Windows.Forms;

using Dravidor;
using System.ServiceProcess;

static class LinkVisibility
{
    public const string PublicKeyword = "PUBLIC";
    public const string PrivateKeyword = "PRIVATE";
   
    public const string InterfaceKeyword = "INTERFACE";

    public const string UnsetKeyword = null;

    /// <summary>
    /// Uses exact, case-sensitive comparison, so null (UnsetKeyword) and lowercase "public" both
    /// return false.
    /// </summary>
    public static bool IsValidScope (string maybeVisibility)
    {
        if (maybeVisibility != PrivateKeyword && maybeVisibility != PublicKeyword && maybeVisibility != InterfaceKeyword)
            return false;
        return true;
    }

    public static readonly string[] Keywords = new string[] {PublicKeyword, PrivateKeyword, InterfaceKeyword};
}
