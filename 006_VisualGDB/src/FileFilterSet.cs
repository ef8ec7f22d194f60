/*
 * Holds file filters for one configuration: excluded and included file maps whose keys compare
 * case-insensitively under the invariant culture, plus an ordered list of entries.
 */
using System;
using System.Collections.Generic;

internal class FileFilterSet
{
    public IProjectConfiguration Owner;
    public Dictionary<string, bool> ExcludedFiles = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
    public Dictionary<string, bool> IncludedFiles = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
    public List<string> Entries = new List<string>();
}
