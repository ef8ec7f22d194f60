using System.Runtime.InteropServices;

/// <summary>
/// IDs of the package-level commands that need no project (options, help, tool windows). The GUID
/// of this type is the GUID of their command set; callers pass the IDs as numbers cast to it.
/// </summary>
[Guid("5F9391AC-7A0E-4C3C-A40E-B5AD107D637E")]
public enum VisualGDBCommand
{
}
