/// <summary>
/// What a project subsystem tells about its sources and state besides its remote session: where
/// the sources are and whether it is busy or already disposed.
/// </summary>
internal interface ISubsystemFeatures
{
	string SourceRootPath { get; }
	bool IsBusy { get; }
	bool IsDisposed { get; }
}
