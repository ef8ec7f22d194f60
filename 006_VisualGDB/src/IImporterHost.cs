/*
 * Host exposing a reconfigurable project importer and applying settings with a flag.
 */
using BSPEngine;

public interface IImporterHost
{
    IReconfigurableProjectImporter Importer
    {
        get;
    }

    void Apply(object settings, bool flag);
}
