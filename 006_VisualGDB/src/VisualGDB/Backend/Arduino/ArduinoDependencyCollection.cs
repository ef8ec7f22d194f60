/*
 * Lists dependencies, each tagged as a platform or a library and identified by a package key.
 */
using System.Collections.Generic;

namespace VisualGDB.Backend.Arduino
{
public class ArduinoDependencyCollection
{
public List<Dependency> Dependencies = new List<Dependency>();

public struct Dependency
{
public DependencyType Type;
public ArduinoPackageTypes.PackageKey Key;
}

public enum DependencyType
{
Platform,
Library,
}
}
}
