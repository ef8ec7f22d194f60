/// <summary>A type of the add-in's core assembly, by which the package finds that assembly (typeof(CoreAssemblyMarker).Assembly).</summary>
internal static class CoreAssemblyMarker
{
}
