/*
 * Lists the public key type choices: automatic, RSA or DSA.
 */
using System.DirectoryServices;
using System.Windows.Forms;
using VisualGDB.DiagnosticUtilityWin;

namespace VisualTTY
{
    public enum PublicKeyType
    {
        Auto,
        RSA,
        DSA
    }
}
