using System.Runtime.InteropServices;

/// <summary>
/// IDs of the commands of the language service's command set (source folders, reparsing). The GUID
/// of this type is the GUID of the command set; callers pass the IDs as numbers cast to it.
/// </summary>
[Guid("41F30A21-6BF7-44AC-A802-4BEEFDBCFC32")]
public enum CommandSetId
{
}
