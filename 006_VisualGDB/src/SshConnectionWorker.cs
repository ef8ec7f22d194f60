public partial class SshConnectionWorker : RemoteFileSystem {
    private System.Threading.Thread workerThread;
    private bool disposing;
    private LibSsh2Native.SessionCallback x11Callback;
    public readonly bool ReuseConnection;
    internal string Label;
    /// <summary>
    /// The buffer is allocated lazily at 262144 bytes on the first pass with queues. It is passed
    /// by ref, so a queue may replace it.
    /// </summary>
    private byte[] buffer;
    public SshConnectionWorker.TcpClientFactory ConnectionFactory;
    /// <summary>
    /// Keeping the callback delegate in a field stops it being garbage-collected while native code
    /// can still call it. The worker thread starts before the constructor returns.
    /// </summary>
    public SshConnectionWorker(System.Net.Sockets.Socket socket, string host, int port, bool option, bool reuseConnection) : base(socket, host, port, option) {
        this.x11Callback = new LibSsh2Native.SessionCallback(this.OnX11Request);
        LibSsh2Native.libssh2_session_callback_set(h2, 4, this.x11Callback);
        this.o2 = true;
        this.ReuseConnection = reuseConnection;
        this.workerThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.WorkerLoop));
        this.workerThread.Start();
    }
    public bool IsConnected {
        get {
            return this.o2;
        }
        set {
            this.o2 = value;
        }
    }
    /// <summary>
    /// Runs only under the lock on l3. A queue that sets f3 restarts the pass from the first queue,
    /// and a queue that reports finished returns -43, which ends WorkerLoop. With no queues it
    /// returns 0.
    /// </summary>
    private int ProcessQueues() {
        if (disposing) {
            throw new System.OperationCanceledException();
        }
        System.Collections.Generic.List<System.Threading.ThreadStart> pendingActions = new System.Collections.Generic.List<System.Threading.ThreadStart>();
        try {
            lock (this.l3) {
                if (this.l3.Count == 0) {
                    return 0;
                }
                if (this.buffer == null) {
                    this.buffer = new byte[262144];
                }
                long startCounter;
                bool finished;
                int workDone;
                do {
                    // Passes repeat until one pass does no work and leaves d2.a unchanged, and
                    // then -37 is returned.
                    startCounter = this.d2.a;
                    finished = false;
                    workDone = 0;
                    f3 = false;
                    foreach (IThreadWorkQueue queue in this.l3) {
                        queue.Process(ref this.buffer, ref finished, ref workDone, pendingActions);
                        if (f3) {
                            break;
                        }
                        if (finished) {
                            return -43;
                        }
                    }
                } while (f3 || (workDone != 0 || startCounter != this.d2.a));
                return -37;
            }
        } finally {
            // Collected actions run after the lock is released, and because they sit in finally
            // they also run when a queue throws.
            foreach (System.Threading.ThreadStart action in pendingActions) {
                action.Invoke();
            }
        }
    }
    /// <summary>
    /// A result of 0 waits up to 100 ms on o4 before polling again. The loop ends on -43 or on the
    /// OperationCanceledException raised once disposing is set. Any other exception is ignored and
    /// the loop continues.
    /// </summary>
    private void WorkerLoop() {
        while (true) {
            try {
                int result = m1(new RemoteFileSystem.LIBSSH2Action<int>(this.ProcessQueues));
                if (result == 0) {
                    this.o4.WaitOne(100, false);
                }
                if (result == -43) {
                    break;
                }
            } catch (System.OperationCanceledException) {
                break;
            } catch {
            }
        }
    }
    public override void Dispose() {
        // The flag must be set before Join. Otherwise the worker never sees cancellation and Join
        // would not return.
        disposing = true;
        base.Dispose();
        this.workerThread.Join();
        Disposed?.Invoke(this, System.EventArgs.Empty);
    }
    /// <summary>
    /// Raised once the session has been disposed (and its worker thread has ended), so holders
    /// of the session can drop it and connect again when next needed.
    /// </summary>
    public event System.EventHandler Disposed;
    /// <summary>
    /// Each X11 request connects through ConnectionFactory if one is set, and otherwise to
    /// localhost port 6000. A failed connection or an already cleared o2 leaves client null and
    /// clears o2, so later requests skip connecting. SessionConnection is still created with the
    /// null client.
    /// </summary>
    private void OnX11Request(System.IntPtr session, System.IntPtr channel, string sourceHost, int sourcePort, System.IntPtr context) {
        System.Net.Sockets.TcpClient client = null;
        if (this.o2) {
            try {
                if (this.ConnectionFactory != null) {
                    client = this.ConnectionFactory.Invoke();
                } else {
                    client = new System.Net.Sockets.TcpClient("localhost", 6000);
                }
            } catch {
            }
        }
        if (client == null) {
            this.o2 = false;
        }
        new SessionConnection(this, channel, client);
    }
    /// <summary>
    /// Opens the remote file for reading; the stream's Length is the file's size.
    /// </summary>
    public SshChannelEvents OpenRead(string remotePath) {
        long size;
        System.IntPtr channel = this.ScpReceive(remotePath, out size);
        return new SshChannelEvents(this, channel, true, size);
    }
    public delegate System.Net.Sockets.TcpClient TcpClientFactory();
}
