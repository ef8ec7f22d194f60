/// <summary>
/// Says who asks for a build directory (see BuildDirectoryOption). Kind c is a path met in the
/// build output: an open configuration scope's label wins for it, and CMake resolves it against
/// its binary directory.
/// </summary>
internal enum BuildTargetKind
{
    c
}
