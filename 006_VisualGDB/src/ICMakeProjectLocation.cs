using ZalmeZa.Commands;

/// <summary>
/// What a CMake project tells about where and how it is configured: whether it is built on
/// another machine and which one, and the variables of its CMake cache.
/// </summary>
internal interface ICMakeProjectLocation
{
	bool IsRemoteProject { get; }

	RemoteHostSettings RemoteHost { get; }

	CMakeCacheVariable[] CMakeCacheVariables { get; }
}
