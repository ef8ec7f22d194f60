using System;

internal partial class ProjectContext3
{
	/// <summary>
	/// Checks that the caller holds the edit context (the write lock) of the project before the
	/// configurations of the project are changed; throws when it does not.
	/// </summary>
	public void VerifyLockIsActive(GalleRio.IProjectEditContext editLock)
	{
		if (editLock == null)
			throw new InvalidOperationException("The project must be locked for editing before its configurations are changed");
		if (string.IsNullOrEmpty(editLock.FullProjectPath))
			throw new InvalidOperationException("The edit lock holds no project");
	}
}
