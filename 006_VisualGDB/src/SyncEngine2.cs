/*
 * Builds a listing of a remote directory tree over an SSH session and pushes files into it by
 * generating shell scripts, uploading them, running them with sh and parsing their output.
 * GetResult walks the remote tree breadth-first through RemoteTreeWalker, which sends one listing
 * script per level and one stat script per round of symlinks. The walk fills a RemoteFileSet and a
 * flat table whose indices are the file Ids. BuildPlan needs that table, so GetResult must run
 * first. FileByFileSyncEngine.CollectItems runs a directory and deletion script, streams each
 * source file to its target, then runs a second script that sets modes, times and symlinks. Every
 * generated script first echoes a fresh GUID so that output before it is ignored, and failed
 * commands come back as tagged lines that are turned into warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;

abstract class SyncEngine2 : IScanPlanner, IDisposable
{
	/// <summary>
	/// Prefix for the names of script files uploaded by RunScript; the caller's scriptName, a fresh
	/// GUID string in every caller here, is appended to it.
	/// </summary>
	public const string SyncFallbackPrefix = "DravidorSyncFallback-";
	protected readonly SshConnectionWorker session;
	/// <summary>
	/// When Options includes OverwriteMode.UseSyncHooks, a resolved hook replaces the command text with its
	/// Description and is given the channel before the output is read.
	/// </summary>
	protected readonly DeploymentPlan options;
	protected readonly IBuildLogHost reporter;
	protected readonly IFileSink sessionSettings;
	public readonly SyncOptions transferSettings;
	/// <summary>
	/// Flat table filled by GetResult. Index 0 is an empty placeholder, and each later entry's
	/// index equals the Id of the matching RemoteFile in the tree, which is how
	/// SourceFileTable.ReadPage finds a file by Id.
	/// </summary>
	List<SyncItem> remoteFiles;
	protected readonly IExpressionResolver syncHooks;
	public abstract IPageReader BuildPlan(IEnumerable<SyncActionList.SyncAction> files);
	public abstract void CollectItems(List<SyncActionList.SyncAction> actions, List<InstallPath> sources, ref SourceLocation location, IBuildGraphService graph);
	protected List<SyncItem> RemoteFileTable{get{return remoteFiles;}private set{remoteFiles=value;}}
	public override string ToString(){return "Command-based file synchronization engine";}
	/// <summary>
	/// In upload mode, symlinks found on the remote side are recorded as links with their original
	/// target text instead of being matched against listed directories or turned into plain files.
	/// </summary>
	bool IsMirrorMode{get{return options.Source==SyncDirection.Upload;}}
	protected SyncEngine2(SshConnectionWorker session, DeploymentPlan options, IBuildLogHost reporter, IFileSink sessionSettings, SyncOptions transferSettings, IExpressionResolver syncHooks)
	{
		this.session=session;
		this.syncHooks=syncHooks;
		this.options=options;
		this.reporter=reporter;
		this.sessionSettings=sessionSettings;
		this.transferSettings=transferSettings;
	}
	public static bool MatchesFilters(string path, PathMask[] filters){return FileAttributeSetter.o(path, filters);}
	/// <summary>
	/// Escapes the characters that stay special inside a shell double-quoted string. Backslashes
	/// are doubled first so the backslashes added for quotes, $ and backticks are not doubled
	/// again; for example a"b$c becomes a\"b\$c. Null passes through unchanged.
	/// </summary>
	protected static string EscapeForDoubleQuotes(string value)
	{
		if(value==null)
			return value;
		return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
	}
	#region IDisposable Members
	public virtual void Dispose(){}
	#endregion
	/// <summary>
	/// Runs one remote command and returns its stdout as lines, while stderr is split into lines as
	/// it arrives and each line is reported as a warning. When nullOnFailure is true, a non-zero
	/// stream.q after stream.i() turns the result into null. Any exception is reported as
	/// RemoteCommandFailed and also gives null, whatever nullOnFailure says.
	/// </summary>
	protected List<string> RunCommand(string command, bool nullOnFailure = true)
	{
		var bufferedStringParser=new LineReader();
		reporter?.LogInternalEvent(new InternalEvent.b(command));
		try
		{
			IDescribable hook=null;
			// The log entry above still records the unhooked command text, and a hook whose
			// Description is null falls back to sending the command itself.
			if((options.Options&OverwriteMode.UseSyncHooks)!=0)
				hook=syncHooks?.ResolveExpression(command);
			using(var stream=session.l2((hook!=null?hook.Description:null)??command, null, SortOrder2.Ascending))
			{
				if(hook!=null)
					hook.Configure(stream, "File synchronization");
				stream.c_2+=delegate(object sender, byte[] data, int offset, int count, int iType)
				{
					if(iType==1) //stderr; stdout handled by additional stream readers
						foreach(string errorLine in bufferedStringParser.ReadLines(data, offset, count))
							reporter.OnWarning(new SyncError{Warning=new SyncWarning(ManagedLibSSH2.QuickSync.QuickSyncWarningType.StderrLine, errorLine, 0)});
				};
				stream.g1=true;
				
				var lines=new List<string>();
				using(var streamReader=new StreamReader(stream.p))
				{
					string line;
					while((line=streamReader.ReadLine())!=null)
						lines.Add(line);
				}
				// stream.q is checked only after stdout has been read to its end and stream.i()
				// has run.
				stream.i();
				if(stream.q!=0 && nullOnFailure)
					return null;
				return lines;
			}
		}
		catch(Exception exc)
		{
			reporter.OnWarning(new SyncError{Cause=exc,Warning = new SyncWarning(ManagedLibSSH2.QuickSync.QuickSyncWarningType.RemoteCommandFailed, command,0)});
			return null;
		}
	}
	/// <summary>
	/// Walks the remote Destination directory and returns the tree. As a side effect it stores the
	/// flat file table that BuildPlan reads, so it must run before BuildPlan.
	/// </summary>
	public RemoteFileSet GetResult()
	{
		var root=new RemoteFileSet.RemoteDirectory(null, null);
		using(var helper=new RemoteTreeWalker(options.Destination,this))
		{
			helper.Walk(root);
			RemoteFileTable=helper.Results;
		}
		return new RemoteFileSet{Root=root};
	}
	/// <summary>
	/// Uploads scriptBody under the prefixed name and runs it with sh. nullOnFailure is false, so
	/// output is kept even when the script fails; only an exception gives null, and that becomes an
	/// empty list so callers can always iterate.
	/// </summary>
	protected List<string> RunScript(string scriptName, byte[] scriptBody)
	{
		var fileName=session.g(SyncFallbackPrefix+scriptName);
		try
		{
			using(var f=session.w(fileName,scriptBody.Length,default(DateTime),null))
				f.Write(scriptBody,0,scriptBody.Length);
			reporter?.LogInternalEvent(new InternalEvent.a(scriptBody));
			return RunCommand("sh \"" + EscapeForDoubleQuotes(fileName) + "\"", false)??new List<string>();
		}
		finally
		{
			// The uploaded script is removed unless transferSettings.IsRecursive is set, and this
			// runs even when the upload or the run threw.
			if(!transferSettings.IsRecursive)
				RunCommand("rm \"" + EscapeForDoubleQuotes(fileName) + "\"", true);
		}
	}
	/// <summary>
	/// Scans the remote tree level by level. Each round sends one script listing every directory of
	/// the current level. Once no directories remain, it sends one script that stats all queued
	/// symlink targets; directory symlinks can add a new level, and the loop then resumes.
	/// </summary>
	class RemoteTreeWalker : IDisposable
	{
		SshConnectionWorker connection;
		readonly SyncEngine2 owner;
		string rootPath;
		readonly DeploymentPlan plan;
		RemoteDirectoryReader.ShellDialect dialect;
		/// <summary>
		/// Directory queued for listing. Result is its node in the output tree, RemotePath is its
		/// path relative to the scan root, and FullPath is the absolute remote path used in
		/// commands and as the directoriesByPath key. Generation holds the mode value from the
		/// directory's own stat entry and is compared with its children under SkipMountPoints.
		/// </summary>
		class PendingDirectory
		{
			public RemoteFileSet.RemoteDirectory Result;
			public RelativeSyncPath RemotePath;
			public int Generation;
			public string FullPath;
			public bool IsIncluded;
			public PendingDirectory(RemoteFileSet.RemoteDirectory result, RelativeSyncPath remotePath, string fullPath, int generation=0){Result=result; Generation=generation; RemotePath=remotePath; FullPath=fullPath;}
			/// <summary>
			/// FullPath is normally the parent path with trailing slashes trimmed plus the name, so
			/// a root of /srv/ and a child x give /srv/x. A symlinked directory passes its resolved
			/// path instead, so its listing follows the target while its RemotePath stays under the
			/// link's name.
			/// </summary>
			public PendingDirectory CreateChild(string name, int generation, string fullPath=null){return new PendingDirectory(new RemoteFileSet.RemoteDirectory(Result,name), RemotePath.GetChild(name), fullPath??FullPath.TrimEnd(new[]{'/'})+"/"+name, generation);}
		}
		/// <summary>
		/// Symlink found during listing, kept until every directory of the current pass has been
		/// listed. ResolvedPath joins the target with the containing directory's FullPath and
		/// normalizes it.
		/// </summary>
		struct PendingLink
		{
			public PendingDirectory Directory;
			public string Name;
			public string Target;
			public string ResolvedPath{get{return PathHelper.NormalizeUnixPath(PathHelper.Combine(Directory.FullPath, Target));}}
			public PendingLink(PendingDirectory directory, string name, string target){Directory=directory; Name=name; Target=target;}
		}
		/// <summary>
		/// Every directory that has been listed, keyed by FullPath. A second arrival at the same
		/// directory, through a path or a symlink, becomes a link here instead of a repeated scan.
		/// </summary>
		Dictionary<string, PendingDirectory> directoriesByPath = new Dictionary<string, PendingDirectory>();
		public List<SyncItem> Results = new List<SyncItem>();
		List<string> RunCommand(string s,bool nullOnFailure=true)
		{
			var res=owner.RunCommand(s,nullOnFailure);
			return res;
		}
		public RemoteTreeWalker(string rootPath, SyncEngine2 executor)
		{connection=executor.session;owner=executor;this.rootPath=rootPath;plan = owner.options;}
		#region IDisposable Members
		public void Dispose(){}
		#endregion
		public void Walk(RemoteFileSet.RemoteDirectory root)
		{
			// Placeholder at index 0, so the first real file gets Id 1 and every Id equals its
			// Results index.
			Results.Add(new SyncItem());
			// If the root is not a directory, the tree stays empty and Results holds only the
			// placeholder.
			if(RunCommand("test -d \""+EscapeForDoubleQuotes(rootPath)+"\"")==null)
				return;
			// Dialect detection runs once per walker; if detection throws, Unknown is used and the
			// walk continues.
			if(dialect==default(RemoteDirectoryReader.ShellDialect))
			{
				try
				{
					dialect=RemoteDirectoryReader.DetectDialect(delegate(string command)
					{
						owner.reporter?.LogInternalEvent(new InternalEvent.b(command));
						return connection.z2(command, true, null);
					}, ".");
				}
				catch
				{
					dialect=RemoteDirectoryReader.ShellDialect.Unknown;
				}
			}
				
			var pps =new RemoteDirectoryReader (dialect, connection.b1);
			string script = pps.BuildStatCommand(rootPath, true);
			var part1 = RunCommand(script);
			// Only the first parsed line that has a name is used. If the stat fails, the default
			// entry gives the root a Generation of 0, which turns off the SkipMountPoints check
			// for the root's children.
			RemoteDirectoryReader.StatEntry kr = default(RemoteDirectoryReader.StatEntry);
			if (part1 != null)
				kr = part1.Select(ku => pps.ParseStatLine(ku)).FirstOrDefault(t => t.Name != null);
			var rootEntry = kr;
			var working = new List<PendingDirectory>(
				) { new PendingDirectory(root, new RelativeSyncPath(""), rootPath, rootEntry.Mode) };
			var pending = new List<PendingLink>();

			// Directories are always drained before links. Pending symlinks are resolved only when
			// a listing pass produced no new subdirectories, so a link to a directory reached
			// later in the walk still finds it in directoriesByPath.
			while (working.Count > 0 || pending.Count > 0)
			{
				working = ScanDirectories(pps, working, pending);
				owner.reporter?.OnProgressUpdated(new ProgressInfo { g = BuildStage.Preparing });

				if (working.Count == 0)
				{
					ResolveLinks(pending, pps, working);
					// Cleared after one batch; symlinks found inside newly materialized
					// directories are collected into it again by the next scan.
					pending.Clear();
				}
			}
		}

		/// <summary>
		/// Builds a script that, for link i, echoes ---link#i and then stats the resolved target,
		/// printing badlink:i if the stat fails. The parser tracks the last header seen, so each
		/// stat line is attributed to link i. New subdirectories go into subdirs for the next scan.
		/// </summary>
		private void ResolveLinks(List<PendingLink> files, RemoteDirectoryReader pps, List<PendingDirectory> subdirs)
		{
			var token = Guid.NewGuid();
			string markerEchoCommand = token.ToString();

			var memStream = new MemoryStream();
			using(var writer = new StreamWriter(memStream) { NewLine = "\n" })
			{
				writer.WriteLine("echo " + markerEchoCommand);
				for(int i = 0; i < files.Count; i++)
				{
					var j = files[i];
					writer.WriteLine(string.Format("echo ---link#{0}", i));
					writer.WriteLine(pps.BuildStatCommand(j.ResolvedPath, true) + string.Format(" || echo badlink:{0}", i));
				}
				writer.Flush();
				var response = owner.RunScript(markerEchoCommand, memStream.ToArray());

				bool marker = false; //return items found above the marker are spurious

				int iLink = -1;
				foreach(string line in response)
				{
					if(!marker) {if(line == markerEchoCommand)marker = true;continue;}
					if(line.StartsWith("---link#"))
					{
						// 8 is the length of ---link#. An unparsable index sets iLink to -1, so
						// lines are ignored until the next header.
						if(!int.TryParse(line.Substring(8), out iLink))
							iLink = -1;
					}
					else if(iLink >= 0 && iLink < files.Count)
					{
						int iBadLinkIndex;
						// badlink: is also 8 characters long, and its index must match the current
						// header before the link is reported as unreadable and skipped.
						if(line.StartsWith("badlink:") && int.TryParse(line.Substring(8), out iBadLinkIndex) && iBadLinkIndex == iLink)
						{
							owner.reporter?.OnWarning(new SyncError{Warning=new SyncWarning(ManagedLibSSH2.QuickSync.QuickSyncWarningType.UnreadableSourceSymlink, files[iBadLinkIndex].Directory.RemotePath.GetChild(files[iBadLinkIndex].Name).Text, 0)});
							continue;
						}
						var file = files[iLink];
						var info = pps.ParseStatLine(line);
						// Subtracts the same plan.Timeout.b offset that ScanDirectories applies to
						// listed files.
						info.ModifiedTime -= plan.Timeout.b;
						if(info.Kind == RemoteDirectoryReader.EntryKind.Directory)
						{
							if(MatchesFilters(file.Directory.RemotePath.GetChild(file.Name).Text, plan.Includes))
							{
								PendingDirectory existingDir;
								// A directory target has three outcomes: upload mode keeps the raw
								// link; an already listed target becomes a link relative to the
								// link's own directory; anything else is listed as if it were a
								// real subdirectory at the link's name.
								if(owner.IsMirrorMode)
								{
									file.Directory.Result.Links.Add(new RemoteFileSet.RemoteDirectory.RemoteLink { IsDirectory = true, Name = file.Name, Target = file.Target });
								}
								else if(directoriesByPath.TryGetValue(file.ResolvedPath, out existingDir))
								{
									file.Directory.Result.Links.Add(new RemoteFileSet.RemoteDirectory.RemoteLink { IsDirectory = true, Name = file.Name, Target = PathHelper.GetRelativePath("/" + file.Directory.RemotePath.ToString(), "/" + existingDir.RemotePath.ToString(), false) });
								}
								else
								{
									var child = file.Directory.CreateChild(file.Name, info.Mode, file.ResolvedPath);
									file.Directory.Result.Subdirectories.Add(child.Result);
									subdirs.Add(child);
								}
							}
						}
						else if(info.Kind == RemoteDirectoryReader.EntryKind.RegularFile && file.Directory.IsIncluded && MatchesFilters(PathHelper.GetFileName(file.Name), plan.Excludes))
						{
							// Regular-file targets depend on the containing directory's IsIncluded
							// and on the Excludes check of the link name. Outside upload mode, a
							// target inside a listed, included directory whose own name passes
							// Excludes becomes a relative link. Otherwise the link is stored as a
							// file whose Results entry points at the resolved target path.
							var remoteTargetDirName = file.ResolvedPath;
							if(owner.IsMirrorMode)
							{
								file.Directory.Result.Links.Add(new RemoteFileSet.RemoteDirectory.RemoteLink { IsDirectory = false, Name = file.Name, Target = file.Target } );
							}
							else
							{
								PendingDirectory existing;
								if(directoriesByPath.TryGetValue(PathHelper.GetDirectoryName(remoteTargetDirName), out existing) && existing.IsIncluded && MatchesFilters(PathHelper.GetFileName(file.Target), plan.Excludes))
								{
									file.Directory.Result.Links.Add(new RemoteFileSet.RemoteDirectory.RemoteLink { IsDirectory = false, Name = file.Name, Target = PathHelper.GetRelativePath("/" + file.Directory.RemotePath.ToString(), "/" + existing.RemotePath.ToString() + "/" + PathHelper.GetFileName(file.Target), false)});
								}
								else
								{
									file.Directory.Result.Files.Add(new RemoteFileSet.RemoteFile { Id = Results.Count, Name = file.Name, Size = info.Size, TimeOffset = info.ModifiedTimeInt32 });
									Results.Add(new SyncItem { Path = remoteTargetDirName, Size = info.ModifiedTimeInt32 });
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Registers each directory in directoriesByPath before the script runs, then lists them
		/// all in one script where each listing follows a --dir: header echoing its path. Returns
		/// the subdirectories to list next and appends any symlinks to pending.
		/// </summary>
		private List<PendingDirectory> ScanDirectories(RemoteDirectoryReader pps, List<PendingDirectory> subdirs, List<PendingLink> pending)
		{
			List<PendingDirectory> burbles = new List<PendingDirectory>();
			var token = Guid.NewGuid();
			string markerEchoCommand = token.ToString();

			var memStream = new MemoryStream();
			using(var writer = new StreamWriter(memStream) { NewLine = "\n" }) {
				writer.WriteLine("echo " + markerEchoCommand);
				foreach( var j in subdirs)
				{
					string ds = j.FullPath;
					// Registered before parsing, so a directory reached again within the same
					// batch is turned into a link instead of a second child.
					directoriesByPath[ds] = j;
					writer.WriteLine("echo \"--dir:" + EscapeForDoubleQuotes(ds) + "\"");
					writer.WriteLine(pps.BuildListCommand(ds, false));
				}
				writer.Flush();
				var jComm = owner.RunScript(markerEchoCommand, memStream.ToArray());

				bool marker = false; //return items found above the marker are spurious

				PendingDirectory current = null;
				foreach(string w in jComm)
				{
					if(!marker)
					{
						if(w != markerEchoCommand)
							continue;
						marker = true;
						continue;
					}
					if(w.StartsWith("--dir:"))
					{
						// 6 is the length of --dir:. A header that matches no registered path sets
						// current to null, so its lines are skipped.
						current = directoriesByPath.GetOrDefault(w.Substring(6).Trim());
						if(current != null)
							current.IsIncluded = MatchesFilters((current.RemotePath.Text + "/.").TrimStart(new[] { '/' }), plan.Includes);
						continue;
					}
					if(current == null)
						continue;
					var entry = pps.ParseStatLine(w);
					if(entry.Name == "." || entry.Name == "..")
						continue;
					string fullName = current.FullPath + "/" + entry.Name;
					var type = entry.Kind;
					switch(type)
					{
						case RemoteDirectoryReader.EntryKind.RegularFile:
							// Id is taken from Results.Count just before the matching Results
							// entry is added, keeping Ids and indices aligned.
							if(current.IsIncluded && MatchesFilters(entry.Name, plan.Excludes))
							{
								entry.ModifiedTime -= plan.Timeout.b;
								current.Result.Files.Add(new RemoteFileSet.RemoteFile { Id = Results.Count, Name = entry.Name, Size = entry.Size, TimeOffset = entry.ModifiedTimeInt32 }); 
								Results.Add(new SyncItem { Path = fullName, Size = entry.ModifiedTimeInt32 });
							}
							break;
						case RemoteDirectoryReader.EntryKind.Directory:
							// Subdirectories are filtered by their relative path against Includes.
							// One already listed under the same full path is recorded as a link to
							// it, so a loop back to a listed directory is not scanned again.
							if(MatchesFilters(current.RemotePath.GetChild(entry.Name).Text, plan.Includes))
							{
								PendingDirectory existing;
								if(directoriesByPath.TryGetValue(fullName, out existing))
								{
									current.Result.Links.Add(new RemoteFileSet.RemoteDirectory.RemoteLink { IsDirectory = true, Name = entry.Name, Target = PathHelper.GetRelativePath("/" + current.RemotePath.ToString(), "/" + existing.RemotePath.ToString(), false) });
								}
								else
								{
									var child = current.CreateChild(entry.Name, entry.Mode);
									current.Result.Subdirectories.Add(child.Result);
									// When OverwriteMode.SkipMountPoints is set, a subdirectory is only
									// descended into if its mode equals the parent's stored mode,
									// or if the parent's stored value is 0. The subdirectory is
									// still added to the tree either way.
									if((plan.Options & OverwriteMode.SkipMountPoints) != OverwriteMode.SkipMountPoints || current.Generation == 0 || entry.Mode == current.Generation)
										burbles.Add(child); //Going into a subdirectory
								}
							}
							break;
						case RemoteDirectoryReader.EntryKind.Symlink:
							// Symlinks whose target text could not be read are dropped without a
							// warning.
							if(entry.LinkTarget != null)
								pending.Add(new PendingLink(current, entry.Name, entry.LinkTarget));
							break;
					}
				}
			}
			return burbles;
		}
	}
	protected struct SyncItem
	{
		public string Path;
		public int Size;
	}
}

/// <summary>
/// Uploads files one by one. A first script creates directories and performs deletions, each source
/// is then streamed to its target, and a second script sets modes, times and symlinks.
/// </summary>
class FileByFileSyncEngine : SyncEngine2
{
	public int BufferSize{get{return transferSettings.BufferSize;}}

	public FileByFileSyncEngine(SshConnectionWorker session, DeploymentPlan options, IBuildLogHost reporter, IFileSink sessionSettings, SyncOptions transferSettings, IExpressionResolver syncHooks) : base(session, options, reporter, sessionSettings, transferSettings, syncHooks) {}

	public override string ToString(){return "File-by-file synchronization engine";}
	/// <summary>
	/// Needs the table stored by GetResult and throws if GetResult has not been called.
	/// </summary>
	public override IPageReader BuildPlan(IEnumerable<SyncActionList.SyncAction> files)
	{
		if(RemoteFileTable==null)
			throw new Exception("Remote file table is not defined");
		return new SourceFileTable(this, RemoteFileTable);
	}
	
	/// <summary>
	/// files is indexed like zIndex, and only slots that a TransferFile action gave a TargetPath
	/// are copied. cb counts bytes across all files, so progress is cumulative. A copy failure is
	/// reported per file and the loop goes on, but cancellation is rethrown and skips
	/// ApplyAttributes.
	/// </summary>
	public override void CollectItems(List<SyncActionList.SyncAction> actions, List<InstallPath> zIndex, ref SourceLocation param_3, IBuildGraphService uk)
	{
		TargetFileInfo[] files = new TargetFileInfo[zIndex.Count];
		PrepareTargets(actions, files);

		var memBuf= new byte[BufferSize];
		long cb=0;
		for(int i = 0; i < zIndex.Count; i++)
			if(files[i].TargetPath != null)
			{
				// type names the stage that failed. It starts as the local-read warning and
				// switches to CannotCreateTargetFile once the source is open and its Size value
				// has been read, so an exception is reported against the later step.
				var type = ManagedLibSSH2.QuickSync.QuickSyncWarningType.CannotReadLocalFile;
				try
				{
					using(var f = uk.Compose(zIndex[i]))
					{
						// This value is kept and later feeds the timestamp that ApplyAttributes
						// passes to touch.
						files[i].Size = f.d();
						type = ManagedLibSSH2.QuickSync.QuickSyncWarningType.CannotCreateTargetFile;
						using(var dest = session.w(files[i].TargetPath,f.a_2(),default(DateTime),null))
							for(; ;)
							{
								// Reads up to a full buffer at a time; a return of 0 ends this
								// file.
								int len = f.b_2(memBuf, memBuf.Length);
								if(len == 0)
									break;
								dest.Write(memBuf, 0, len);
								cb += len;
								reporter?.OnProgressUpdated(new ProgressInfo { g = BuildStage.Compiling, f = files[i].TargetPath, e = cb, b = param_3.i });
							}
					}
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch(Exception exc)
				{
					reporter.OnWarning(new SyncError { Cause = exc, Warning = new SyncWarning(type, files[i].TargetPath,0) });
				}
			}

		ApplyAttributes(actions, files, zIndex);
	}
	/// <summary>
	/// Translates the action list into one shell script. currentDirectory mirrors the shell's
	/// working directory, so cd always uses the absolute path while mkdir and the delete commands
	/// use names relative to it. For example, with Destination /opt/app, CreateAndEnterDirectory
	/// lib followed by TransferFile a.so writes mkdir lib and a cd to the combined path, then
	/// records that path plus a.so as the target of source slot j.b.
	/// </summary>
	void PrepareTargets(List<SyncActionList.SyncAction> actions, TargetFileInfo[] ffs)
	{
		var token = Guid.NewGuid();
		string markerEchoCommand = token.ToString();
		// Echoed only after the destination exists and the shell has entered it. If it never
		// appears, the setup lines ended the script and the method throws.
		const string mainDirMarkerEchoCommand="--- Entered main directory ---";
		string currentDirectory=options.Destination;
		var memStream = new MemoryStream();
		using(var writer = new StreamWriter(memStream) { NewLine = "\n" }) {
			writer.WriteLine("echo " + markerEchoCommand);
			writer.WriteLine("mkdir -p \"" + EscapeForDoubleQuotes(options.Destination) + "\"");
			writer.WriteLine("test -d \"" + EscapeForDoubleQuotes(options.Destination) + "\" || exit 1"); //This seems quite unlikely: the mkdir above is expected to create the target dir.
			writer.WriteLine("cd \"" + EscapeForDoubleQuotes(options.Destination) + "\" || exit 1");
			writer.WriteLine("echo " + mainDirMarkerEchoCommand);
			for(int i = 0; i < actions.Count; i++)
			{
				var j = actions[i];
				switch(j.a)
				{
					case SyncActionList.ActionType.CreateAndEnterDirectory:
					case SyncActionList.ActionType.EnterDirectory:
						if(j.a == SyncActionList.ActionType.CreateAndEnterDirectory)
							writer.WriteLine(string.Format ("mkdir \"{0}\" || echo \"cmdfail:{1}\"", EscapeForDoubleQuotes(j.c), i));
						currentDirectory = PathHelper.Combine(currentDirectory,j.c);
						writer.WriteLine(string.Format ("cd \"{0}\" || echo \"cmdfail:{1}\"", EscapeForDoubleQuotes(currentDirectory),i));
						break;
					case SyncActionList.ActionType.GoToParentDirectory:
						currentDirectory = PathHelper.GetDirectoryName(currentDirectory);
						writer.WriteLine("cd \"" + EscapeForDoubleQuotes(currentDirectory) + "\"");
						break;
					case SyncActionList.ActionType.TransferFile:
						// No command is written here: CollectItems sends the file later, so only
						// its target path is recorded.
						ffs[j.b].TargetPath = PathHelper.Combine(currentDirectory,j.c);
						break;
					case SyncActionList.ActionType.DeleteTargetFile:
						writer.WriteLine(string.Format ("rm -f \"{0}\" || echo \"cmdfail:{1}\"", EscapeForDoubleQuotes(j.c), i));
						break;
					case SyncActionList.ActionType.DeleteEmptyTargetDirectory:
						writer.WriteLine(string.Format ("rmdir \"{0}\" || echo \"cmdfail:{1}\"", EscapeForDoubleQuotes(j.c), i));
						break;
					case SyncActionList.ActionType.DeleteTargetDirectoryRecursively:
						writer.WriteLine(string.Format ("rm -rf \"{0}\" || echo \"cmdfail:{1}\"", EscapeForDoubleQuotes(j.c), i));
						break;
					case SyncActionList.ActionType.PrintStderrMessage:
						// Echoes cmdfail unconditionally, so this action always surfaces as a
						// warning.
						writer.WriteLine(string.Format ("echo \"cmdfail:{0}\"", i));
						break;
					default:
						break;
				}
			}
			writer.Flush();
			
			var response=RunScript(markerEchoCommand,memStream.ToArray());
			
			bool marker=false;
			bool bSeenMain=false;
			foreach(string line in response)
			{
				if(!marker)
				{
					if(line == markerEchoCommand)
						marker=true;
					continue;
				}
				if(line==mainDirMarkerEchoCommand)
					bSeenMain=true;
				int iFailIndex;
				// 8 is the length of cmdfail:, and indices outside the action list are ignored.
				// The warning type comes from the failed action's type and the path from its
				// argument.
				if(line.StartsWith("cmdfail:") && int.TryParse(line.Substring(8), out iFailIndex) && iFailIndex>=0 && iFailIndex < actions.Count)
					reporter?.OnWarning(new SyncError{Warning=new SyncWarning(SyncEngine.MapWarningType(actions[iFailIndex].a), actions[iFailIndex].c,-1)});
			}
			if(!bSeenMain)
				throw new Exception("Failed to create " + options.Destination);
		}
	}
	/// <summary>
	/// Runs after the copies and replays the same directory moves without mkdir, so each chmod,
	/// touch and ln runs in the directory where its file or link belongs. It recomputes TargetPath
	/// the same way PrepareTargets did.
	/// </summary>
	void ApplyAttributes(List<SyncActionList.SyncAction> actions, TargetFileInfo[] files, List<InstallPath> sources)
	{
		var token = Guid.NewGuid();
		string markerEchoCommand = token.ToString();

		var memStream = new MemoryStream();
		string currentDirectory=options.Destination;
		var fileModeManager=reporter?.FileModeManager;
		using(var writer = new StreamWriter(memStream) { NewLine = "\n" }) {
			writer.WriteLine("echo " + markerEchoCommand);
			writer.WriteLine("cd \"" + EscapeForDoubleQuotes(options.Destination) + "\" || exit 1");
			for(int i = 0; i < actions.Count; i++)
			{
				var j = actions[i];
				switch(j.a)
				{
					case SyncActionList.ActionType.CreateAndEnterDirectory:
					case SyncActionList.ActionType.EnterDirectory:
						currentDirectory = PathHelper.Combine(currentDirectory,j.c);
						writer.WriteLine(string.Format ("cd \"{0}\" || echo \"cmdfail:{1}\"", EscapeForDoubleQuotes(currentDirectory),i));
						break;
					case SyncActionList.ActionType.GoToParentDirectory:
						currentDirectory = PathHelper.GetDirectoryName(currentDirectory);
						writer.WriteLine("cd \"" + EscapeForDoubleQuotes(currentDirectory) + "\"");
						break;
					case SyncActionList.ActionType.TransferFile:
						files[j.b].TargetPath = PathHelper.Combine(currentDirectory,j.c);
						// Without a FileModeManager every file gets octal 755, which is 493
						// decimal; Convert.ToString(mode, 8) writes it back as 755 for chmod.
						var mode=(fileModeManager!=null?fileModeManager.GetFileMode(sources[j.b]):Convert.ToInt32("755",8));
						writer.WriteLine("chmod " + Convert.ToString(mode, 8) + " \"" + EscapeForDoubleQuotes(j.c) + "\"");
						// touch -d @N sets the time from N seconds since the Unix epoch. N is
						// derived from the Size value CollectItems stored plus options.Timeout.b,
						// the offset that the walk subtracts from remote times.
						writer.WriteLine(string.Format("touch -d @{0} \"{1}\"", new FileOperationRunner.RemoteOperation(0, files[j.b].Size + options.Timeout.b).g, EscapeForDoubleQuotes(j.c)));
						break;
					case SyncActionList.ActionType.CreateRemoteSymlink:
						// The action text holds the link path and its target separated by a
						// newline. Only the file name of the path is used because the shell is
						// already in the link's directory. A missing part throws and aborts the
						// whole script.
						var symlink = SizeFormatter.SplitString(j.c,'\n', null, null);
						string symlinkPath = PathHelper.GetFileName(symlink.Key);
						if(symlink.Key == null || symlink.Value == null)
							throw new Exception("Invalid queued symlink: " + j.c);
						// Any existing entry at the link name is removed first, because ln -s
						// without -f fails when the name already exists.
						writer.WriteLine("rm -f \"" + EscapeForDoubleQuotes(symlinkPath) + "\"");
						writer.WriteLine(string.Format("ln -s \"{0}\" \"{1}\" || echo \"cmdfail:{2}\"", EscapeForDoubleQuotes(symlink.Value), EscapeForDoubleQuotes(symlinkPath), i));
						break;
				}
			}
			writer.Flush();
			
			var response=RunScript(markerEchoCommand, memStream.ToArray());
			
			bool marker=false;
			foreach(string line in response)
			{
				if(!marker)
				{
					if(line == markerEchoCommand)
						marker=true;
					continue;
				}
				int iFailIndex;
				if(line.StartsWith("cmdfail:") && int.TryParse(line.Substring(8), out iFailIndex) && iFailIndex>=0 && iFailIndex < actions.Count)
					reporter?.OnWarning(new SyncError{Warning=new SyncWarning(SyncEngine.MapWarningType(actions[iFailIndex].a), actions[iFailIndex].c,-1)});
			}
		}
	}

	/// <summary>
	/// Serves remote files by Id. The Id assigned during the walk is the index into the table from
	/// GetResult, and an Id outside that table throws.
	/// </summary>
	private class SourceFileTable : IPageReader, IDisposable
	{
		private FileByFileSyncEngine parent;
		private List<SyncItem> index;
		public SourceFileTable(FileByFileSyncEngine parent, List<SyncItem> index)
		{
			this.parent = parent;
			this.index = index;
		}
		public IFileStream ReadPage(int uniqueFileID)
		{
			if(uniqueFileID < 0 || uniqueFileID >= index.Count)
				throw new ArgumentException("uniqueFileID");
			return new SourceFileStream(parent, index[uniqueFileID]);
		}
		public void Dispose() { }
	}

	private class SourceFileStream : IFileStream, IDisposable //Provides a sequential stream in FBF mode
	{
		private FileByFileSyncEngine parent;
		private SyncItem file;
		private readonly int handle;
		private Stream stream;
		/// <summary>
		/// If opening the remote file throws, handle becomes -1 and stream stays null. ErrorCode
		/// then reports -1, and Read returns 0 as if the file were empty instead of throwing.
		/// </summary>
		public SourceFileStream(FileByFileSyncEngine parent, SyncItem file)
		{
			this.parent = parent;
			this.file = file;
			try
			{
				this.stream = parent.session.u4(file.Path);
			}
			catch { handle = -1; }
		}
		public int ErrorCode { get { return handle; } }
		public long EncodedSize{get{return new FileOperationRunner.RemoteOperation(0, this.file.Size).c;}}
		#region IDisposable Members
		public void Dispose() { if(this.stream != null) this.stream.Close(); }
		#endregion
		/// <summary>
		/// buf is replaced through ref when it is null or smaller than BufferSize, so callers must
		/// use the array returned to them. A read fills at most buf.Length bytes, and 0 means end
		/// of data or a failed open.
		/// </summary>
		public int Read(ref byte[] buf)
		{
			if(buf == null || buf.Length < parent.BufferSize)
				buf = new byte[parent.BufferSize];
			if(ErrorCode != 0 || this.stream == null)
				return 0;
			return this.stream.Read(buf, 0, buf.Length);
		}
	}
	/// <summary>
	/// Per-source slot shared by CollectItems, PrepareTargets and ApplyAttributes; a null
	/// TargetPath means no TransferFile action pointed at that source.
	/// </summary>
	struct TargetFileInfo
	{
		public long Size;
		public string TargetPath;
	}
}
