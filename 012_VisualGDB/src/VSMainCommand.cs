using System.Runtime.InteropServices;

/// <summary>
/// IDs of the commands that the package puts into the IDE's main menus. The GUID of this type is
/// the GUID of their command set; callers pass the IDs as numbers cast to it.
/// </summary>
[Guid("DF453D4A-CEB7-4558-BCCF-E0353AF851A7")]
public enum VSMainCommand
{
}
