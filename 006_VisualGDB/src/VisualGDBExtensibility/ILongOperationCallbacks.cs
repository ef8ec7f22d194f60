using System;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// What a target reports while it transfers files.
	/// </summary>
	public interface ILongOperationCallbacks
	{
		void ReportFileError(string file, Exception ex);
		void ReportMultiFileProgress(string relativePath, int fileIndex, int fileCount, long bytesDone, long bytesTotal);
		void ReportOutputLine(string line);
		void ReportSimpleProgress(long bytesDone, long bytesTotal);
	}
}
