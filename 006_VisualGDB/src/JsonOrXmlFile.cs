/*
 * Adds typed XML loading to a Rules-relative file. LoadWithSettingsType passes the current
 * session's supported types to the loader, or null when there is no session. TryLoad logs failures
 * and returns the default value. ValidateExists also requires a non-null load result.
 */
using System;
using BSPEngine;

public class JsonOrXmlFile<_Ty> : RelativeFile
{
    public JsonOrXmlFile(params string[] parts) : base(parts) { }
    public _Ty LoadWithSettingsType()
    {
        return XmlTools.LoadObject<_Ty>(FullPath, HostHelpers.AppServices.Session?.SupportedTypes);
    }
    public  _Ty TryLoad()
    {
        try { return XmlTools.LoadObject<_Ty>(FullPath); }
        catch (Exception ex) { Logger.BuildMessageLog.LogException(ex, "failed to load " + FullPath); return default(_Ty); }
    }
    public override void ValidateExists()
    {
        base.ValidateExists();
        if (LoadWithSettingsType() == null)
            throw new Exception("Failed to load " + FullPath);
    }
}
