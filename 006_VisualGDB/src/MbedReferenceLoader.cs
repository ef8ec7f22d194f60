/*
 * Runs git reference queries on asynchronous command runners and reports the results by event. A
 * query keeps every output line, copies it to the loader's optional log and to a global logger,
 * and raises Completed when the pipe closes. Completed carries the lines, the exit code and the
 * Result the subclass computes.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Commands;

public partial class MbedReferenceLoader
{
    private string _Path;
    private IScopedLog _Log;

    public MbedReferenceLoader(string path, IScopedLog log)
    {
        _Path = path;
        _Log = log;
    }

    private void Log(string line)
    {
        _Log?.Write(line);
    }

    /// <summary>
    /// The query is returned unstarted, so callers can subscribe to Completed before calling
    /// Execute.
    /// </summary>
    public ReferenceQuery<GitReference[]> QueryReferences(string name)
    {
        return new GitReferenceQuery(this, name);
    }

    public class GitReference
    {
        public string CommitID;
        public string UserFriendlyName;
        public readonly string MbedKey;

        public bool IsTag { get; }

        public GitReference(string commitID, string userFriendlyName, string key, bool isTag)
        {
            IsTag = isTag;
            MbedKey = key;
            CommitID = commitID;
            UserFriendlyName = userFriendlyName;
        }

        /// <summary>
        /// Tags sort by their lowercased name and branches get a prefix of underscores, which keeps
        /// the two kinds in separate groups. For example, tag "V1.0" gives "v1.0" and branch
        /// "Master" gives "____master". An entry with no commit gets a fixed key made only of
        /// underscores.
        /// </summary>
        public string SortKey
        {
            get
            {
                if (CommitID == null)
                    return "___________";
                // This line assumes UserFriendlyName is not null whenever CommitID is set.
                string key = UserFriendlyName.ToLower();
                if (!IsTag)
                    key = "____" + key;
                return key;
            }
        }

        public override string ToString() => UserFriendlyName;
    }

    public abstract class ReferenceQuery<_Type> : ControllerBase
    {
        private MbedReferenceLoader _Loader;
        private CommandLineAction _Action;
        private List<string> _Lines = new List<string>();

        public abstract _Type Result { get; }

        public event EventHandler<QueryCompletedEventArgs<_Type>> Completed;

        public ReferenceQuery(MbedReferenceLoader loader, CommandLineAction action)
        {
            _Loader = loader;
            _Action = action;
        }

        public virtual void OnTextReceived(IConnection connection, ReceiveSource source, string line)
        {
            _Lines.Add(line);
            _Loader.Log(line);
            Logger.Logger4.Write(line);
        }

        public virtual void OnPipeClosed(IConnection connection, int? exitCode)
        {
            connection.Close();
            // Copying the handler into a local means a listener that unsubscribes between the null
            // check and the call cannot cause a null call.
            var handler = Completed;
            if (handler == null)
                return;
            // A missing exit code is reported as -1. Result is read only here, after every line
            // has been collected.
            handler(this, new QueryCompletedEventArgs<_Type>(_Lines.ToArray(), exitCode ?? -1, Result));
        }

        public void Execute()
        {
            // The query itself is passed to the runner as its controller, and the runner is not
            // kept after Start.
            new AsyncCommandRunner(_Action, this, null, false, null, false).Start();
        }
    }

    public class QueryCompletedEventArgs<_ResultType> : EventArgs
    {
        public readonly string[] Lines;
        public readonly int ExitCode;
        public readonly _ResultType Result;

        public QueryCompletedEventArgs(string[] lines, int exitCode, _ResultType result)
        {
            Lines = lines;
            ExitCode = exitCode;
            Result = result;
        }
    }
}
