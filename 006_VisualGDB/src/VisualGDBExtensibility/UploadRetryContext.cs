using System.Collections.Generic;
using System.Threading;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// Lets an upload wait for a file that another program holds open: each file may be retried a
	/// limited number of times, with a pause between tries.
	/// </summary>
	public class UploadRetryContext
	{
		readonly int _MaxRetriesPerFile;
		readonly int _DelayInMilliseconds;
		readonly Dictionary<string, int> _Retries = new Dictionary<string, int>();

		public UploadRetryContext(int maxRetriesPerFile = 10, int delayInMilliseconds = 200)
		{
			_MaxRetriesPerFile = maxRetriesPerFile;
			_DelayInMilliseconds = delayInMilliseconds;
		}

		/// <summary>
		/// Counts one more try of the file and tells whether it is still allowed.
		/// </summary>
		public bool ShouldRetry(string path)
		{
			lock (_Retries)
			{
				_Retries.TryGetValue(path, out int count);
				if (count >= _MaxRetriesPerFile)
					return false;
				_Retries[path] = count + 1;
				return true;
			}
		}

		public void WaitSingleIteration()
		{
			Thread.Sleep(_DelayInMilliseconds);
		}
	}
}
