/*
 * Runs gcov locally on each compile record, keeping a bounded number of runs in flight, and
 * gathers the report files they produce. CollectGcovFiles keeps a fixed array of slots: a finished
 * slot hands over its files and takes the next queued job, and the loop sleeps on the jobs'
 * completion events. Each GcovJob is also the process callback, and OnPipeClosed marks it
 * complete. Dispose releases events and connections and belongs after collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VisualGDBExtensibility;

internal class GcovReportRunner : IDisposable
{
	private readonly string m_GcovPath;
	private readonly ModifiedEnvirionment m_GcovEnvironment;
	private readonly GcovJob[] compileInvocationRecords;
	private const int MaxConcurrentGCov = 32;
	public GcovReportRunner(string gcovPath,ModifiedEnvirionment gcovEnvironment, SourceFileInfo[] compileInvocations,bool gcovCompatible)
	{
		m_GcovPath = gcovPath;
		m_GcovEnvironment = gcovEnvironment;
		compileInvocationRecords = compileInvocations.ArraySelect(z => new GcovJob(z, gcovCompatible));
	}

	/// <summary>
	/// Slot count is the requested count capped at MaxConcurrentGCov, e.g. 8 gives 8 and 100 gives
	/// 32. A HashSet folds duplicate paths reported by several jobs.
	/// </summary>
	public string[] CollectGcovFiles(int maxConcurrentTasks)
	{
		var files = new HashSet<string>();
		var queue = new Queue<GcovJob>(compileInvocationRecords);
		using (var controller = new TargetController(new LocalTarget()))
		{
			var tasks = new GcovJob[Math.Min(maxConcurrentTasks, MaxConcurrentGCov)];
			while (queue.Count > 0)
			{
				for (int i = 0; i < tasks.Length; i++)
					if (tasks[i] == null || tasks[i].IsCompleted)
					{
						tasks[i]?.CollectOutputFiles(files);
						tasks[i] = queue.Dequeue();
						tasks[i].Start(controller, m_GcovPath, m_GcovEnvironment);
						// Stops filling slots once the queue is empty, so Dequeue is never called
						// on an empty queue.
						if (queue.Count == 0)
							break;
					}
				if (queue.Count > 0)
				{
					// Waits only while jobs are still queued; the last running jobs are drained by
					// the loop below.
					var waits = tasks.Select(z => z?.completedEvent).WhereNotNullArray();
					WaitHandle.WaitAny(waits);
				}
			}
			// Every job still in a slot is awaited and harvested here; the jobs replaced earlier
			// were harvested when their slot was refilled.
			foreach (var task in tasks.WhereNotNull())
			{
				task.completedEvent.WaitOne();
				task.CollectOutputFiles(files);
			}
		}
		return files.ToArray();
	}

	public void Dispose()
	{
		foreach (var t in compileInvocationRecords)
			t.Dispose();
	}

	private class GcovJob : ControllerBase, IDisposable
	{
		public readonly SourceFileInfo Source;
		public ManualResetEvent completedEvent = new ManualResetEvent(false);
		public bool IsCompleted { get; private set; }
		int? m_GCovExitCode;
		IConnection m_Task;
		private readonly bool m_GCovCompatible;
		private string m_GCovReportFolder;
		private const string DefaultGCOVJsonExtension = ".gcov.json.gz";

		public GcovJob(SourceFileInfo invocation,bool gcovCompatible)
		{
			Source = invocation;
			m_GCovCompatible = gcovCompatible;
		}

		public void Dispose()
		{
			completedEvent.Close();
			m_Task?.Dispose();
		}

		public void OnTextReceived(IConnection connection, ReceiveSource source, string line)
		{
			Logger.Log2.Log(line);
		}

		public void OnPipeClosed(IConnection connection, int? exitCode)
		{
			m_GCovExitCode = exitCode;
			IsCompleted = true;
			completedEvent.Set();
		}

		/// <summary>
		/// A null folder means Start never ran. In gcov-compatible mode, every *.gcov in the job's
		/// folder is collected; otherwise only Source plus ".gcov.json.gz", and only if that file
		/// exists.
		/// </summary>
		public void CollectOutputFiles(HashSet<string> files)
		{
			if (m_GCovReportFolder == null)
				return;
		
			if(m_GCovCompatible)
			{
				if (Directory.Exists(m_GCovReportFolder))
				{
					foreach (var el in Directory.GetFiles(m_GCovReportFolder, "*.gcov"))
						files.Add(el);
				}
			}
			else
			{
				var expected = Source.ToString() + DefaultGCOVJsonExtension;
				if(File.Exists(expected))
					files.Add(expected);
			}
		}

		public void Start(TargetController controller, string gcovPath, ModifiedEnvirionment gcovEnvironment)
		{
			var objectFilePath = Source.Path;
			var cmd = new CommandLineAction
			{
				Command = gcovPath,
				Environment = gcovEnvironment,
				WorkingDirectory = PathHelper.GetDirectoryName(objectFilePath)
			};
			if (m_GCovCompatible)
			{
				// Each job gets its own subfolder named by its index padded to three digits, e.g.
				// 7 gives "007.gcdir". gcov runs there on "../" plus the object file name, so the
				// .gcov files of different jobs cannot overwrite each other.
				cmd.WorkingDirectory += $"/{Source.Index:d3}.gcdir";
				controller.IsFile(cmd.WorkingDirectory);
				controller.SubscribeOutput(cmd.WorkingDirectory, null);
				cmd.Arguments = "-i \"../" + PathHelper.GetFileName(objectFilePath) + "\"";
			}
			else
			{  
				controller.IsDirectory(Source.ToString() + DefaultGCOVJsonExtension);
				cmd.Arguments = "-i \"" + PathHelper.GetFileName(objectFilePath) + "\"";
			}
			m_GCovReportFolder = cmd.WorkingDirectory;
			m_Task = controller.StartProcess(this, cmd, CommandFlags.None);
		}
	}
}
