/*
 * Carries pattern strings and a path set on top of BuildRequest2.
 */
using System.Collections.Generic;

class ComponentFileFilter : BuildRequest2
{
    public string[] Patterns;
    public HashSet<string> Paths;
}
