/*
 * Talks to a build host over a named pipe whose name ends with the host's process ID. That ID is
 * passed in or read from the VISUALGDB_INLINE_BUILD_HOST_PID variable. RunBuild sends a 16-byte
 * header and the serialized job, then turns each reply into a build message for the sink until a
 * one-byte reply gives the result. OpenAdvancedOutputChannel opens a separate connection and, if
 * the host accepts, hands it to a forwarder. The forwarder frames build-log calls as
 * kind-and-length messages; it and its handles share that pipe and one counter of object IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Threading;
using VisualGDB.Builder;
using System.Globalization;
using VisualGDBExtensibility;

/// <summary>
/// Holds only the host's process ID, and each public call opens its own pipe connection, so one
/// client can serve several calls.
/// </summary>
class InlineBuildClient
{
    private readonly int hostProcessId;

    public InlineBuildClient(int hostProcessId)
    {
        this.hostProcessId = hostProcessId;
    }

    /// <summary>
    /// A processId of 0 means the environment is read; an unset, unparsable or zero value gives
    /// null, so callers must check. Example: "1234" gives a client for pipe
    /// VisualKernel_InlineBuildPipe_1234.
    /// </summary>
    public static InlineBuildClient CreateFromEnvironment(int processId = 0)
    {
        if (processId == 0)
        {
            // Any exception from reading the environment is swallowed, leaving processId at 0.
            try
            {
                string value = Environment.GetEnvironmentVariable("VISUALGDB_INLINE_BUILD_HOST_PID");
                int.TryParse(value, out processId);
            }
            catch
            {
            }
        }

        if (processId != 0)
        {
            return new InlineBuildClient(processId);
        }
        return null;
    }

    /// <summary>
    /// Returns true only when the final one-byte reply is 128; a null sink throws before any
    /// connection is made.
    /// </summary>
    public bool RunBuild(VisualGDBExtensibility.BuildMode buildMode, BuildRunner2.BuildJob job, IFormattedBuildLogLineSink sink)
    {
        if (sink == null)
        {
            throw new Exception("Build callbacks not provided to inline build client");
        }

        // The using block disposes the pipe on every exit, including the return from inside the
        // loop.
        using (NamedPipeClient pipe = NamedPipeClient.Connect("VisualKernel_InlineBuildPipe_" + this.hostProcessId.ToString(), FileAccess.ReadWrite, 1000))
        {
            // Byte 0 is 2 and byte 4 is 1; bytes 8-11 hold the build mode and bytes 12-15 this
            // process's ID, in BitConverter's byte order. Bytes 1-3 and 5-7 stay zero.
            byte[] header = new byte[1 + 3 + 4 + 4 + 4];
            header[0] = 2;
            header[4] = 1;
            BitConverter.GetBytes((int)buildMode).CopyTo(header, 8);
            BitConverter.GetBytes(System.Diagnostics.Process.GetCurrentProcess().Id).CopyTo(header, 12);
            pipe.Write(header, header.Length);
            // The job follows as UTF-8 text in its own write, with no length prefix.
            byte[] jobData = System.Text.Encoding.UTF8.GetBytes(job.Serialize());
            pipe.Write(jobData, jobData.Length);

            // Each Read result is parsed as one whole message of at most 65536 bytes.
            byte[] buffer = new byte[65536];
            while (true)
            {
                int received = pipe.Read(buffer, buffer.Length);
                // A read of exactly one byte ends the build; any other length is parsed as a
                // message.
                if (received == 1)
                {//Final message - success flag
                    return buffer[0] == 128;
                }

                // A message that fails to parse is reported through sink.Error, and the loop goes
                // on to the next read.
                try
                {
                    int offset = 1;
                    // Messages start with byte 77, followed by text, type, body, file, line and
                    // column, read in that order.
                    if (buffer[0] != 77)
                    {
                        throw new Exception("Invalid message received: " + buffer[0]);
                    }
                    string text = RawBlockReader.ReadString(buffer, ref offset);
                    int messageType = RawBlockReader.ReadInt32(buffer, ref offset);
                    string body = RawBlockReader.ReadString(buffer, ref offset);
                    string file = RawBlockReader.ReadString(buffer, ref offset);
                    // Empty body and file strings become null, so a message without a file passes
                    // null to SourceLocation4.
                    if (body == "") body = null;
                    if (file == "") file = null;
                    int line = RawBlockReader.ReadInt32(buffer, ref offset);
                    int column = RawBlockReader.ReadInt32(buffer, ref offset);
                    // The same text fills both of the first two arguments, and the type number is
                    // cast straight to ParsedBuildMessageType.
                    sink.OutputBuildMessage(text, text, new ParsedBuildMessage
                    {
                        MessageType = (VisualGDB.Backend.AdvancedBuildLogs.ParsedBuildMessageType)messageType,
                        Body = body,
                        Location = new SourceLocation4(file, line, column)
                    });
                }
                catch (Exception ex)
                {
                    sink.Error("Inline build client Error: " + ex.ToString());
                }
            }
        }
    }

    /// <summary>
    /// Returns a forwarder owning the pipe when the host answers 65, or null when it answers 66.
    /// Any other reply throws, and the pipe is closed.
    /// </summary>
    public IBuildCommandRunner OpenAdvancedOutputChannel(BuildLogRequest request)
    {
        byte[] requestData = ObjectSerializer.Serialize(request, ObjectSerializer.SerializerOptions.NullableReferences);

        // This header has the same layout as in RunBuild, but byte 4 is 2 and bytes 8-11 carry the
        // request's length; bytes 12-15 stay zero.
        byte[] header = new byte[1 + 3 + 4 + 4 + 4];
        header[0] = 2;
        header[4] = 2;
        BitConverter.GetBytes(requestData.Length).CopyTo(header, 8);

        NamedPipeClient pipe = NamedPipeClient.Connect("VisualKernel_InlineBuildPipe_" + this.hostProcessId.ToString(), FileAccess.ReadWrite, 1000);
        try
        {
            pipe.Write(header, header.Length);
            pipe.Write(requestData, requestData.Length);
            // The reply is read back into the header array, and only a single-byte reply is
            // accepted.
            int received = pipe.Read(header, header.Length);
            if (received != 1 || (header[0] != 65 && header[0] != 66))
            {
                throw new Exception("Unexpected reply from the advanced output pipe");
            }

            if (header[0] == 66)
            {
                return null;
            }

            // Exchange moves the pipe into the forwarder and nulls the local. The finally block
            // then disposes it only on the 66 reply or on failure.
            return new AdvancedBuildOutputForwarder(Interlocked.Exchange<NamedPipeClient>(ref pipe, null));
        }
        finally
        {
            pipe?.Dispose();
        }
    }

    /// <summary>
    /// Each message is an 8-byte header (kind, then payload length) followed by the serialized
    /// body. The handles it returns name host-side objects by integer ID.
    /// </summary>
    private class AdvancedBuildOutputForwarder : IBuildCommandRunner, IDisposable
    {
        private readonly NamedPipeClient pipe;
        /// <summary>
        /// Set by the first failed send; every later send throws with it as the inner exception.
        /// </summary>
        private Exception failure;

        private void Send(AdvancedBuildMessageProtocol.MessageKind kind, object body)
        {
            if (this.failure != null)
            {
                throw new Exception("advanced build output forwarder is in an invalid state", this.failure);
            }

            try
            {
                // Serializing happens outside the lock. Holding the lock across both writes keeps
                // another thread's message from landing between a header and its payload.
                byte[] payload = ObjectSerializer.Serialize(body, ObjectSerializer.SerializerOptions.NullableReferences);
                byte[] header = new byte[4 + 4];         //Command + payload size
                BitConverter.GetBytes((int)kind).CopyTo(header, 0);
                BitConverter.GetBytes(payload.Length).CopyTo(header, 4);
                lock (this.pipe)
                {
                    pipe.Write(header, header.Length);
                    pipe.Write(payload, payload.Length);
                }
            }
            catch (Exception ex)
            {
                // The exception is kept and rethrown, so this caller sees it and later calls get
                // the wrapped form.
                failure = ex;
                throw;
            }
        }
        /// <summary>
        /// The counter is incremented before use, so IDs run 2, 3, 4. ID 0 is sent wherever a
        /// handle is null or not this forwarder's.
        /// </summary>
        private int lastId = 1;

        public AdvancedBuildOutputForwarder(NamedPipeClient pipe)
        {
            this.pipe = pipe;
        }

        /// <summary>
        /// Creates a host-side log under a new ID; disposing the returned handle deletes it.
        /// </summary>
        public BuildScopeBase CreateContext(BuildRequest request)
        {
            int id = Interlocked.Increment(ref this.lastId);
            this.Send(AdvancedBuildMessageProtocol.MessageKind.StartLog, new AdvancedBuildMessageProtocol.MessageBodies.IoStreamForwarderCreationParams { ObjectId = id, Request = request });
            return new ForwarderRequestHandle(this, id);
        }

        public IOperationCompletion CreateSink(BuildScopeBase context)
        {
            int id = Interlocked.Increment(ref this.lastId);
            // A context that is null or not made here is sent as output log ID 0.
            this.Send(AdvancedBuildMessageProtocol.MessageKind.ConnectLog, new AdvancedBuildMessageProtocol.MessageBodies.IoStreamForwarderConnectionParams { InputLogObjectId = id, OutputLogObjectId = (context as ForwarderRequestHandle)?.Id ?? 0 });
            return new ForwarderCompletionHandle(this, id);
        }


        /// <summary>
        /// Only the pipe is closed; nothing is sent to the host first.
        /// </summary>
        public void Dispose()
        {
            pipe.Dispose();
        }

        public void SetBuildType(VisualGDB.ProjectEngine.VirtualProjectBuildType buildType, bool value)
        {
            this.Send(AdvancedBuildMessageProtocol.MessageKind.Logger_SetCompilerFlag, new AdvancedBuildMessageProtocol.MessageBodies.CompilerFlagForwardingParams { buildType = buildType, value = value });
        }

        /// <summary>
        /// The completion and context go by their IDs, which are 0 when they are null or of another
        /// type.
        /// </summary>
        public void AddLine(BuildCommand command, IOperationCompletion completion, BuildScopeBase context, ZalmeZa.Commands.CommandLineAction action)
        {
            this.Send(AdvancedBuildMessageProtocol.MessageKind.Logger_CommandExecuted, new AdvancedBuildMessageProtocol.MessageBodies.CommandCompletionParams { command = command, completionHandle = (completion as ForwarderCompletionHandle)?.Id ?? 0, contextHandle = (context as ForwarderRequestHandle)?.Id ?? 0, action = action });
        }

        /// <summary>
        /// Tag lets the caller attach an object that is disposed along with the handle.
        /// </summary>
        private class ForwarderRequestHandle : BuildScopeBase, IDisposable
        {
            private AdvancedBuildOutputForwarder forwarder;
            public readonly int Id;
            private IDisposable tag;

            public IDisposable Tag
            {
                get { return this.tag; }
                set { this.tag = value; }
            }

            public ForwarderRequestHandle(AdvancedBuildOutputForwarder forwarder, int id)
            {
                this.forwarder = forwarder;
                this.Id = id;
            }

            /// <summary>
            /// Tag is disposed before DeleteLog is sent, and that send throws if the forwarder has
            /// already failed.
            /// </summary>
            public void Dispose()
            {
                Tag?.Dispose();
                forwarder.Send(AdvancedBuildMessageProtocol.MessageKind.DeleteLog, new AdvancedBuildMessageProtocol.MessageBodies.IoStreamForwarderDeletionParams { ObjectId = this.Id });
            }

            public override string ToString()
            {
                // For example, ID 2 is shown as "[2]".
                return string.Format("[{0}]", this.Id);
            }
        }

        /// <summary>
        /// Stands for a host-side watcher by ID. Cancel sends an abort; Complete sends the final
        /// message and exit code.
        /// </summary>
        private class ForwarderCompletionHandle : IOperationCompletion
        {
            private AdvancedBuildOutputForwarder forwarder;
            public readonly int Id;

            public ForwarderCompletionHandle(AdvancedBuildOutputForwarder forwarder, int id)
            {
                this.forwarder = forwarder;
                this.Id = id;
            }

            public void Cancel()
            {
                forwarder.Send(AdvancedBuildMessageProtocol.MessageKind.Watcher_HandleAbort, new AdvancedBuildMessageProtocol.MessageBodies.IoWatcherHandleDeletionParams { watcherHandle = this.Id });
            }

            public void Complete(ParsedBuildMessage message, int exitCode)
            {
                forwarder.Send(AdvancedBuildMessageProtocol.MessageKind.Watcher_Complete, new AdvancedBuildMessageProtocol.MessageBodies.IoWatcherCompletionParams { watcherHandle = this.Id, message = message, exitCode = exitCode });
            }
        }
    }
}
