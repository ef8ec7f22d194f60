/*
 * Talks to a CMake server-mode process over a line-based connection, where each message is a block
 * of JSON lines between a start-marker line and an end-marker line. The constructor hooks the
 * connection's output and read-exception events and sets up a 500 ms dispatcher timer. Connect
 * then starts a dedicated thread that reads the 'hello' message and hands it to the derived class.
 * SendRequest writes a framed request and reads messages in a loop, routing errors, info, progress
 * and signals until the expected reply arrives. mCurrentRequest is the shared state: it is set
 * while a read or request is in flight, and the timer polls it to raise RequestTimedOut.
 */
using MeldeTia.Tools;
using ZalmeZa.Commands;
using System;
using VisualGDB.Interactive_Common;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Threading;

internal abstract partial class CMakeServerClient : IDisposable
{
    /// <summary>
    /// Transport shared by every read and write; Dispose aborts its background wait and disposes
    /// it.
    /// </summary>
    protected readonly ServerClientBase connection;
    /// <summary>
    /// Created in the constructor but started only by Connect; it runs ReadFromCMake once and then
    /// ends.
    /// </summary>
    private Thread mCMakeReadThread;
    /// <summary>
    /// Set by NotifyOutput when CMake says server mode was removed; Connect uses it to turn a
    /// startup failure into a CMakeConfigurationException.
    /// </summary>
    private bool mIsUnsupportedCMakeServer;
    /// <summary>
    /// Checked at the top of each iteration of the SendRequest read loop. After Dispose, a pending
    /// request throws OperationCanceledException before its next read, not during a blocking read.
    /// </summary>
    protected bool isDisposed;
    /// <summary>
    /// Compared by exact string equality against whole lines, so a marker with extra whitespace
    /// around it is not recognized as a frame boundary.
    /// </summary>
    private const string mStartMarker = "[== \"CMake Server\" ==[";
    private const string mEndMarker = "]== \"CMake Server\" ==]";
    private readonly IReplyHandler mReporter;
    /// <summary>
    /// Bound to the dispatcher of the constructing thread, so ticks run there, while
    /// mCurrentRequest is written from the reader thread and request callers.
    /// </summary>
    private readonly DispatcherTimer mTimer;
    /// <summary>
    /// Non-null only while the hello message is being read or a SendRequest call is in progress;
    /// both clear it in a finally block.
    /// </summary>
    private PendingRequest mCurrentRequest;

    public delegate void ConnectionErrorHandler(CMakeServerClient sender, Exception ex, bool sanitize);
    /// <summary>
    /// Gets fired when a CMake server error occurs
    /// </summary>
    public event EventHandler<CMakeErrorEventArgs> ErrorOccurred;

    public delegate void RequestTimeoutHandler(CMakeServerClient sender, PendingRequest request);
    /// <summary>
    /// Gets fired periodically while a request has been pending for more than a second
    /// </summary>
    public event RequestTimeoutHandler RequestTimedOut;

    public event CommandCallback OutputReceived;

    public event EventHandler<ProgressEventArgs> ProgressUpdated;

    /// <summary>
    /// Overridden in derived classes to handle the 'hello' message from the CMake server.
    /// </summary>
    /// <param name="hello">'hello' message.</param>
    protected abstract void HandleHello(Message.Hello hello);

    /// <summary>
    /// Exceptions from OutputReceived subscribers are swallowed, so a faulty listener cannot break
    /// the read or request that produced the output.
    /// </summary>
    protected void NotifyOutput(string message, bool isError)
    {
        try
        {
            // With a null message, the null-conditional call yields null, which is not equal to
            // true, so the flag stays unchanged.
            if (message?.Contains("CMake server mode has been removed") == true)
            {
                mIsUnsupportedCMakeServer = true;
            }
            OutputReceived?.Invoke(message, isError, null);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Routes through OnIOOutput rather than NotifyOutput directly, so lines passed in here also
    /// feed the version and available-commands detection.
    /// </summary>
    protected void HandleOutputLine(string line)
    {
        OnIOOutput(line, false, null);
    }

    /// <summary>
    /// Captures the digits and dots after "cmake version"; "cmake version 3.16.3" gives "3.16.3".
    /// Each matching line overwrites the previous value, so the last match wins.
    /// </summary>
    Regex mCMakeVersionRX = new Regex(@"cmake version ([0-9\.]+)");
    protected CMakeServerClient(ServerClientBase io, IReplyHandler reporter)
    {
        mReporter = reporter;
        mTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Normal, OnDispatcherTimerTick, Dispatcher.CurrentDispatcher);
        connection = io;
        // Handlers are attached here, before Connect starts reading, so output produced during
        // startup already updates CMakeVersion and the unsupported-server flag.
        mCMakeReadThread = new Thread(ReadFromCMake);
        connection.OnSynchronousReadException += OnMessageIOException;
        connection.OnOutput += OnIOOutput;
        //Handlers set up - now start the clock.
        mTimer.Start();
    }

    /// <summary>
    /// Filled from output lines by OnIOOutput and attached to every error report and ErrorOccurred
    /// event.
    /// </summary>
    public string CMakeVersion { get; private set; }
    public bool HasAvailableCommands { get; private set; }
    /// <summary>
    /// Forwards the line to listeners first, then scans it. A line containing "Available commands:"
    /// sets HasAvailableCommands, and it is never reset.
    /// </summary>
    private void OnIOOutput(string message, bool isError, ZalmeZa.Commands.CommandLineAction action)
    {
        NotifyOutput(message, isError);
        if (!message.IsNullOrEmpty())
        {
            var match = mCMakeVersionRX.Match(message);
            if (match.Success)
            {
                CMakeVersion = match.Groups[1].Value;
            }
            if (message.Contains("Available commands:"))
            {
                HasAvailableCommands = true;
            }
        }
    }

    /// <summary>
    /// Copies the field into a local so a concurrent reset to null cannot land between the check
    /// and the invoke. A null request counts as 0 ms and raises nothing. Ticks come every 500 ms
    /// from timer start, so a pending request fires on each tick after its first second.
    /// </summary>
    private void OnDispatcherTimerTick(object sender, EventArgs eventArgs)
    {
        var request = mCurrentRequest;
        if ((request?.ElapsedMilliseconds ?? 0) > 1000)
            RequestTimedOut?.Invoke(this, request);
    }

    /// <summary>
    /// Reads in two phases. It first discards lines until the start marker, dropping any unframed
    /// output, then collects lines until the end marker. A null from ReadLine ends either phase. If
    /// nothing was collected, it returns null. If the stream ends partway through a message, the
    /// lines collected so far are still parsed.
    /// </summary>
    private Message ReadMessageCore(Type expectedMessageType)
    {
        var sb = new StringBuilder();
        string line;
        do
        {
            line = connection.ReadLine();
        } while (line != null && line != mStartMarker);

        while (true)
        {
            line = connection.ReadLine();
            if (line == null || line == mEndMarker)
                break;
            sb.AppendLine(line);
        }
        var text = sb.ToString();
        if (string.IsNullOrEmpty(text))
            return null;
        var json = JsonParser.Parse(text);
        var message = Deserialize(json, expectedMessageType);
        // Only replies keep the exact framed JSON text, including the line breaks added by
        // AppendLine.
        if (message is Message.Reply)
            (message as Message.Reply).OriginalText = text;
        return message;
    }

    /// <summary>
    /// Runs on mCurrentRequest's dedicated thread. While the hello is read, a PendingRequest lets
    /// the timer report a slow start, and the finally block clears it even when reading throws. A
    /// missing hello, a parse failure or an exception from HandleHello all go to Reporter.LogError
    /// instead of escaping the thread.
    /// </summary>
    private void ReadFromCMake()
    {
        try
        {
            Message.Hello hello;
            try
            {
                mCurrentRequest = new PendingRequest();
                hello = ReadMessageCore(typeof(Message.Hello)) as Message.Hello;
            }
            finally
            {
                mCurrentRequest = null;
            }
            if (hello == null)
                throw new Exception("Failed to receive a 'hello' message from CMake");

            HandleHello(hello);
        }
        catch (Exception ex)
        {
            Reporter.LogError(ex, CMakeVersion, HasAvailableCommands);
        }
    }

    /// <summary>
    /// Starts communication with the CMake server.
    /// </summary>
    protected void Connect()
    {
        try
        {
            // The background input wait starts before the reader thread. Only exceptions thrown
            // synchronously by these two calls reach the catch below, not failures inside
            // ReadFromCMake.
            connection.WaitForInputDataInBackground();
            mCMakeReadThread.Start();
        }
        catch
        {
            // Replaces the original exception only when earlier output showed that server mode is
            // gone; otherwise it rethrows with the original stack.
            if (mIsUnsupportedCMakeServer)
                throw new CMakeConfigurationException(false, null, null, null);
            throw;
        }
    }

    public IReplyHandler Reporter => mReporter;

    /// <summary>
    /// Splits multi-line info text so each line reaches OnIOOutput separately, trimming the '\r' of
    /// CRLF endings. "a\r\nb" becomes "a" and "b". A null message takes the else branch and is
    /// forwarded as null.
    /// </summary>
    private void LogInfo(Message.Info info)
    {
        if (info.message != null && info.message.Contains("\n"))
        {
            foreach (var line in info.message.Split('\n'))
                OnIOOutput(line.TrimEnd('\r'), false, null);
        }
        else
            OnIOOutput(info.message, false, null);
    }

    /// <summary>
    /// Disposes of the resources.
    /// </summary>
    public virtual void Dispose()
    {
        // isDisposed is set first, so a request loop stops at its next check. The timer is
        // stopped, so RequestTimedOut stops firing. Any exception during teardown is swallowed, so
        // Dispose does not throw.
        try
        {
            isDisposed = true;
            mTimer.Stop();
            connection.AbortWaitForInputData();
            connection.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// The wire "type" chooses the class. Error, message, progress and signal are always
    /// recognized, whatever type was expected. Any other type is read as the expected class, and
    /// the result is replaced by Unknown when that class's fixed type string differs. For example,
    /// expecting a Reply but receiving "hello" gives Unknown with ExplicitType "hello".
    /// </summary>
    private static Message Deserialize(JsonNode json, Type expectedMessageType)
    {
        var obj = json as JsonNode.JsonObject;
        if (obj == null)
            throw new Exception("JSON message is not an object");

        // An absent or non-string "type" member gives null, which falls to the default branch. The
        // comparison below then fails and produces Unknown with a null ExplicitType.
        string type = (obj.GetMember("type") as JsonNode.JsonString)?.Value;
        switch (type)
        {
            case "error":
                return (Message)JsonDeserializer.ReadValue(typeof(Message.Error), obj, false);
            case "message":
                return (Message)JsonDeserializer.ReadValue(typeof(Message.Info), obj, false);
            case "progress":
                return (Message)JsonDeserializer.ReadValue(typeof(Message.Progress), obj, false);
            case "signal":
                return (Message)JsonDeserializer.ReadValue(typeof(Message.Signal), obj, false);
            default:
                var message = (Message)JsonDeserializer.ReadValue(expectedMessageType, obj, false);
                // Relies on each Message class returning a constant type string, independent of
                // the deserialized data.
                if (message.type != type)
                    return new Message.Unknown() { RawData = json, ExplicitType = type };
                return message;
        }
    }

    /// <summary>
    /// Sends a request to CMake and waits until it responds. Handles progress and messages etc.
    /// </summary>
    /// <typeparam name="_OutType">Expected response type.</typeparam>
    /// <param name="message">CMake request.</param>
    /// <param name="isGlobalSettingsRead">Whether to write the request to the log.</param>
    /// <returns>CMake response.</returns>
    protected _OutType SendRequest<_InType, _OutType>(_InType message, bool isGlobalSettingsRead = false)
        where _InType : Message
        where _OutType : Message
    {
        try
        {
            // Registering the request before writing makes the timer measure the full round trip,
            // including time spent blocked in the write.
            mCurrentRequest = new PendingRequest() { Message2 = message };
            var data = JsonDeserializer.Serialize(message);
            // Newlines are flattened to spaces so the logged request fits on one log line.
            if (isGlobalSettingsRead)
                Logger.Logger4.WriteLine(data.Replace("\r\n", " ").Replace("\n", " "));
            // The leading newline makes the start marker begin on its own line, which the
            // line-equality check on the CMake side of the framing needs.
            connection.SynchronousWriteLine("\n" + mStartMarker + "\n" + data + "\n" + mEndMarker + "\n");

            Message reply;
            // Errors, info, progress and signals arriving before the reply are handled, and the
            // loop continues. The expected type is tested first. Unknown or null (end of stream)
            // breaks out to the exception below.
            while (true)
            {
                if (isDisposed)
                    throw new OperationCanceledException();

                reply = ReadMessageCore(typeof(_OutType));

                if (reply is _OutType)
                    return reply as _OutType;
                else if (reply is Message.Error)
                    throw new CMakeServerException((reply as Message.Error).errorMessage);
                else if (reply is Message.Info)
                    LogInfo(reply as Message.Info);
                else if (reply is Message.Progress)
                    ProgressUpdated?.Invoke(this, new ProgressEventArgs() { ProgressMessage = (reply as Message.Progress).progressMessage, Maximum = (reply as Message.Progress).progressMaximum, Current = (reply as Message.Progress).progressCurrent });
                else if (reply is Message.Signal)
                    OnSignal(reply as Message.Signal);
                else
                    break;
            }
            // The reply is formatted through string.Format, so a null reply prints as an empty
            // string.
            throw new Exception(string.Format("Unexpected JSON message: expected {0}, got {1}", typeof(_OutType).Name, reply));
        }
        finally
        {
            // Runs on success, error or cancellation. It clears the pending request and always
            // sends a final ProgressEventArgs with Done set, so progress listeners see the end of
            // every request.
            mCurrentRequest = null;
            ProgressUpdated?.Invoke(this, new ProgressEventArgs() { Done = true });
        }
    }

    /// <summary>
    /// Only a "fileChange" signal that carries a path produces output; other signals are ignored
    /// unless a derived class overrides this.
    /// </summary>
    protected virtual void OnSignal(Message.Signal msg)
    {
        if (msg?.path != null && msg?.name == "fileChange")
            NotifyOutput(msg.path + " has changed", false);
    }

    /// <summary>
    /// Sends a message and waits for response. Reports errors via the ErrorOccurred event.
    /// </summary>
    /// <typeparam name="_OutType">Expected response type.</typeparam>
    /// <param name="message">Message to send.</param>
    /// <returns>Expected response.</returns>
    protected _OutType TrySendRequest<_InType, _OutType>(_InType message)
        where _InType : Message
        where _OutType : Message
    {
        // Any exception is turned into an ErrorOccurred event, and the method returns default,
        // which is null because _OutType is a Message class. Callers must therefore check for
        // null.
        try
        {
            return SendRequest<_InType, _OutType>(message);
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(this, new CMakeErrorEventArgs(ex, CMakeVersion, HasAvailableCommands));
            return default(_OutType);
        }
    }

    /// <summary>
    /// Sends a bare request whose type is name and requires the reply's inReplyTo to echo the same
    /// name. Errors reported by CMake still throw from SendRequest.
    /// </summary>
    protected void ValidateReply(string name)
    {
        var reply = SendRequest<Message.SimpleRequest, Message.Reply>(new Message.SimpleRequest(name));
        if (reply.inReplyTo != name)
            throw new Exception("Invalid CMake response to " + name);
    }

    /// <summary>
    /// Read failures raised by the connection are logged together with the detected version, not
    /// thrown to callers.
    /// </summary>
    private void OnMessageIOException(Exception ex)
    {
        Reporter.LogError(ex, CMakeVersion, HasAvailableCommands);
    }

    /// <summary>
    /// Tracks a request that is being processed.
    /// </summary>
    public class PendingRequest
    {
        /// <summary>
        /// Holds the outgoing message for RequestTimedOut subscribers; it stays null for the hello
        /// read.
        /// </summary>
        public Message Message2;
        /// <summary>
        /// Recomputed on each access from startedAt, which is fixed when the object is created. It
        /// uses local time, so clock changes shift the result.
        /// </summary>
        public double ElapsedMilliseconds => (DateTime.Now - startedAt).TotalMilliseconds;
        public DateTime startedAt = DateTime.Now;
        public EventWaitHandle completion = new ManualResetEvent(false);
    }

    /// <summary>
    /// Represents an exception reported by CMake
    /// </summary>
    private class CMakeServerException : Exception
    {
        /// <summary>
        /// The CMake text is prefixed, so "x" becomes "Exception reported by CMake server: x".
        /// </summary>
        public CMakeServerException(string errorMessage) : base("Exception reported by CMake server: " + errorMessage) { }
    }

    /// <summary>
    /// Base class for serializable messages exchanged with CMake.
    /// </summary>
    public abstract partial class Message
    {
        public struct ProtocolVersion
        {
            public int major;

            public override string ToString()
            {
                // Only the major number is printed; {major = 1} prints "1".
                return major.ToString();
            }
        }

        /// <summary>
        /// Sent as the JSON "type" field and compared against the incoming type by Deserialize.
        /// </summary>
        public abstract string type { get; }

        /// <summary>
        /// Request to initiate communication
        /// </summary>
        public class Hello : Message
        {
            public ProtocolVersion[] supportedProtocolVersions;

            public override string type
            {
                get
                {
                    return "hello";
                }
            }
        }

        /// <summary>
        /// Generic reply message. 
        /// </summary>
        public partial class Reply : Message
        {
            public string inReplyTo;
            public string cookie;
            /// <summary>
            /// Assigned by ReadMessageCore after deserialization with the framed JSON text that
            /// produced this reply.
            /// </summary>
            public string OriginalText;

            public override string type
            {
                get
                {
                    return "reply";
                }
            }

            /// <summary>
            /// Every Reply subclass reports type "reply", so Deserialize accepts whichever subclass
            /// the caller requested. Which subclass is produced depends only on SendRequest's
            /// _OutType.
            /// </summary>
            public class GlobalSettings : Message.Reply
            {
                public bool checkSystemVars;
                public string generator;
                public bool debugOutput;
                public string sourceDirectory;
                public bool trace;
                public bool traceExpand;
                public bool warnUninitialized;
                public bool warnUnused;
                public bool warnUnusedCli;
            }

            public partial class CodeModel : Message.Reply
            {
                public Configuration[] configurations;

                internal ProjectModel ToExtendedCodeModel(RedundantTargetOptions modelTranslationSettings)
                {
                    // Converts the raw configurations into a ProjectModel using the given
                    // translation settings.
                    return new ProjectModel(this, modelTranslationSettings);
                }

                public class IncludePathEntry
                {
                    /// <summary>
                    /// Full absolute path
                    /// </summary>
                    public string path;
                    public bool isSystem;

                    public override string ToString() => path;
                }

                public class FileGroup
                {
                    public string compileFlags;
                    public string language;
                    public string[] sources;
                    public IncludePathEntry[] includePath;
                    public string[] defines;
                }

                public class BacktraceEntry
                {
                    /// <summary>
                    /// Full absolute path
                    /// </summary>
                    public string path;
                    /// <summary>
                    /// Maps the JSON member "line" onto lineNumber.
                    /// </summary>
                    [SerializedName("line", false)]
                    public int lineNumber;
                    public string name;
                }

                public class StatementReference
                {
                    /// <summary>
                    /// Maps the JSON members "type" and "value" onto differently named fields.
                    /// </summary>
                    [SerializedName("type", false)]
                    public string statementType;
                    [SerializedName("value", false)]
                    public string statementValue;
                    public BacktraceEntry[] backtrace;
                }

                public class TargetCrossReferences
                {
                    public BacktraceEntry[] backtrace;
                    public StatementReference[] relatedStatements;
                }

                public partial class Target
                {
                    public string[] artifacts;
                    public string buildDirectory;
                    public string fullName;
                    public string linkFlags;
                    public string linkLanguageFlags;
                    public string linkerLanguage;
                    public string name;
                    /// <summary>
                    /// Full absolute path
                    /// </summary>
                    public string sourceDirectory;
                    /// <summary>
                    /// A plain data field read from JSON. Target does not derive from Message, so
                    /// this is not the message type property.
                    /// </summary>
                    public string type;
                    public string linkLibraries;
                    public string sysroot;
                    public FileGroup[] fileGroups;
                    public TargetCrossReferences crossReferences;
                }

                public partial class Project
                {
                    public string name;
                    /// <summary>
                    /// Full absolute path
                    /// </summary>
                    public string buildDirectory;
                    /// <summary>
                    /// Full absolute path
                    /// </summary>
                    public string sourceDirectory;
                    public Target[] targets;
                }

                public class Configuration
                {
                    public string name;
                    public Project[] projects;
                }
            }

            public partial class BuildFiles : Message.Reply
            {
                public string cmakeRootDirectory;
                public string sourceDirectory;
                public BuildFileGroup[] buildFiles;

                public class BuildFileGroup
                {
                    public bool isCMake;
                    public bool isTemporary;
                    /// <summary>
                    /// Full absolute path
                    /// </summary>
                    public string[] sources;
                }
            }

            public class Cache : Message.Reply
            {
                public Variable[] cache;

                public class Variable
                {
                    public string key;
                    public Properties properties;
                    public string type;
                    public string value;

                    /// <summary>
                    /// Prints a variable as "key = value"; key "A" with value "1" gives "A = 1".
                    /// </summary>
                    public override string ToString() => key + " = " + value;
                }

                public class Properties
                {
                    public string ADVANCED;
                    public string HELPSTRING;
                }
            }

            /// <summary>
            /// Distinct from Message.Handshake below: this one is the reply, and it carries type
            /// "reply".
            /// </summary>
            public class Handshake : Message.Reply
            {
                public int dravidorExtensionsLevel;
            }
        }

        public class Error : Message
        {
            public string errorMessage;

            public override string type
            {
                get
                {
                    return "error";
                }
            }
        }

        public class Info : Message
        {
            public string message;

            public override string type
            {
                get
                {
                    return "message";
                }
            }
        }

        public class Progress : Message
        {
            public int progressCurrent;
            public int progressMaximum;
            public int progressMinimum;
            public string progressMessage;

            public override string type
            {
                get
                {
                    return "progress";
                }
            }
        }

        public class Signal : Message
        {
            public string name;
            public string path;
            public string[] properties;

            public override string type
            {
                get
                {
                    return "signal";
                }
            }
        }

        /// <summary>
        /// First message to be passed to CMake.
        /// </summary>
        public class Handshake : Message
        {
            /// <summary>
            /// Serialized as a nested object holding its major number.
            /// </summary>
            public ProtocolVersion protocolVersion;
            public string sourceDirectory;
            public string buildDirectory;
            public string generator;
            public string extraGenerator;
            public string platform;
            public string toolset;

            public override string type
            {
                get
                {
                    return "handshake";
                }
            }
        }

        /// <summary>
        /// Generic request for queries/commands that have no additional data fields.
        /// </summary>
        /// <remarks>
        /// When populating the actual type name, make sure it contains standard characters (a-z,A-Z,0-9) only.
        /// </remarks>
        public class SimpleRequest : Message
        {
            /// <summary>
            /// The type string is supplied by the caller, so one class covers every request that
            /// has no extra fields. ValidateReply builds its requests this way.
            /// </summary>
            string _Type;
            public SimpleRequest(string type) { _Type = type; }
            public override string type => _Type;
        }

        /// <summary>
        /// Instructs CMake to configure itself without waiting for the generator to start building.
        /// </summary>
        public class Configure : Message
        {
            /// <summary>
            /// Sent with type "configure" in the framed JSON.
            /// </summary>
            public string[] cacheArguments;
            public int dravidorDebugServerPort;

            public override string type
            {
                get
                {
                    return "configure";
                }
            }
        }

        /// <summary>
        /// Gets filled out when the received message is not supported by the deserializer.
        /// </summary>
        /// <remarks>
        /// The deserializer always sets ExplicitType and RawData.
        /// </remarks>
        public class Unknown : Message
        {
            /// <summary>
            /// Copied from the wire; null when the incoming message had no string "type" member.
            /// </summary>
            public string ExplicitType;
            public JsonNode RawData;

            public override string type
            {
                // Returns the wire type rather than a constant, so printing or comparing an
                // Unknown reflects what CMake actually sent.
                get { return ExplicitType; }
            }
        }
    }
}
