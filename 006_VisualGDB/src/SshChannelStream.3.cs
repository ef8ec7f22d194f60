/*
 * Stream adapters over native handles. SshChannelStream exposes an SSH channel handle as a stream
 * that is either read-only or write-only and cannot seek; its reads stop at the length given to
 * the constructor. SshChannel adds listening registration and a Poll step that passes incoming
 * data and end of file to events. NamedPipeStream adapts an IPipeSource to Stream and copies
 * through a temporary array whenever the offset is nonzero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

    public class SshChannelStream : Stream
    {
        protected readonly SshChannelOwner owner;
        protected IntPtr channel;
        private readonly bool isReadStream;
        private readonly long length;
        /// <summary>
        /// Running byte count, updated with Interlocked; Read subtracts it from length to cap each
        /// request.
        /// </summary>
        private long transferred;
        /// <summary>
        /// When set, Read returns after the first call that yields data instead of filling count.
        /// </summary>
        private bool breakOnPartialRead;
        /// <summary>
        /// Keeps the native close to a single queued call, since both Close and Dispose reach
        /// ReleaseChannel.
        /// </summary>
        private bool closeRequested;

        public SshChannelStream(SshChannelOwner owner, IntPtr channel, bool isReadStream, long length)
        {
            this.owner = owner;
            this.channel = channel; this.isReadStream = isReadStream; this.length = length;
        }
        public override bool CanRead
        {
            get
            {
                return this.isReadStream;
            }
        }
        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }
        public override bool CanWrite
        {
            get
            {
                return !this.isReadStream;
            }
        }
        public override void Flush()
        {
        }
        public override long Length
        {
            get
            {
                return this.length;
            }
        }
        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
        public bool BreakOnPartialRead
        {
            get
            {
                return this.breakOnPartialRead;
            }
            set
            {
                this.breakOnPartialRead = value;
            }
        }
        /// <summary>
        /// Caps count at what is left, e.g. length 100, transferred 90, count 50 reads at most 10;
        /// with nothing left it returns 0 without calling owner.q4.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!this.isReadStream)
                throw new NotSupportedException();
            if (count > this.length - this.transferred)
                count = (int)(this.length - this.transferred);
            var total = 0;
            while (total < count)
            {
                // A positive result is added to transferred; a result of zero or below ends the
                // loop and returns the total so far, or the raw result itself if nothing had been
                // read yet.
                int chunk = owner.q4(channel, 0, buffer, offset + total, count - total);
                if (chunk > 0)
                    Interlocked.Add(ref this.transferred, chunk);
                if (chunk <= 0 || this.BreakOnPartialRead)
                {
                    if (total != 0)
                        break;
                    return chunk;
                }
                total += chunk;
            }
            return total;
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (this.isReadStream)
                throw new NotSupportedException();
            owner.r3(channel, 0, buffer, offset, count);
            // The whole count is added after the call, with no check against length.
            Interlocked.Add(ref this.transferred, count);
        }
        /// <summary>
        /// Queues CloseNativeChannel through owner.x2 only on the first call; each call with a
        /// nonzero handle passes channel by reference to owner.q.
        /// </summary>
        void ReleaseChannel()
        {
            if (!this.closeRequested)
            {
                this.closeRequested = true;
                owner.x2(CloseNativeChannel);
            }
            if (channel != IntPtr.Zero)
                owner.q(ref channel);
        }
        public override void Close()
        {
            // Stream.Close calls Dispose(true), so ReleaseChannel runs twice on Close;
            // closeRequested keeps the second run from queuing another close.
            base.Close();
            this.ReleaseChannel();
        }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            this.ReleaseChannel();
        }
        int CloseNativeChannel()
        {
            // Calls libssh2_channel_close with the channel field as it stands when the queued call
            // runs.
            return LibSsh2Native.libssh2_channel_close(channel);
        }
    }
public partial class SshChannel : SshChannelStream, IChannelReader, ISshChannel
{
    /// <summary>
    /// True exactly while f is non-null. The setter works under lock l: it registers through
    /// owner.c or unregisters through owner.k4, and setting the current value does nothing.
    /// </summary>
    public bool IsListening
    {
        get
        {
            return this.f != null;
        }
        set
        {
            lock (this.l)
            {
                if (IsListening == value)
                    return;
                if (value)
                    this.f = owner.c(this);
                else
                {
                    owner.k4(this.f);
                    this.f = null;
                }
            }
        }
    }
    /// <summary>
    /// The owner.x3 result is handled as follows: -43 sets receiveError, a positive value is added
    /// to eventCount, and any value of zero or more goes to DataReceived, whose exceptions are
    /// ignored. End of file from libssh2_channel_eof is handled once, guarded by b. If a deferred
    /// list is given, EofReached is queued there instead of being raised at once.
    /// </summary>
    void IChannelReader.Poll(ref byte[] buffer, ref bool receiveError, ref int eventCount, List<ThreadStart> deferred)
    {
        int read = owner.x3(channel, 0, buffer);
        if (read == -43)
            receiveError = true;
        if (read > 0)
            eventCount += read;
        if (read >= 0 && this.DataReceived != null)
        {
            try
            {
                this.DataReceived(this, buffer, 0, read, 0);
            }
            catch (Exception)
            {
            }
        }
        if (LibSsh2Native.libssh2_channel_eof(channel) > 0 && !this.b)
        {
            if (this.EofReached != null)
            {
                if (deferred != null)
                    deferred.Add(RaiseEof);
                else
                    this.EofReached(this);
            }
            // Set even when no EofReached handler exists, so a handler added later gets no event
            // for this end of file.
            this.b = true;
            eventCount++;
        }
    }
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Stops listening after the base dispose has released the channel.
        this.IsListening = false;
    }
    public event ChannelDataHandler DataReceived;
    public event ChannelEofHandler EofReached;
    /// <summary>
    /// Queued through the deferred list; EofReached is read when the action runs, not when it was
    /// queued.
    /// </summary>
    void RaiseEof()
    {
        this.EofReached(this);
    }
}
public class NamedPipeStream : Stream
{
    private readonly IPipeSource pipe;
    public NamedPipeStream(IPipeSource pipe)
    {
        this.pipe = pipe;
    }
    public override bool CanRead
    {
        get
        {
            return true;
        }
    }
    public override bool CanSeek
    {
        get
        {
            return false;
        }
    }
    public override bool CanWrite
    {
        get
        {
            return true;
        }
    }
    public override long Length
    {
        get
        {
            throw new NotSupportedException();
        }
    }
    public override long Position
    {
        get
        {
            throw new NotSupportedException();
        }
        set
        {
            throw new NotSupportedException();
        }
    }
    public override void Flush()
    {
    }
    /// <summary>
    /// At offset 0 the caller's buffer goes straight to pipe.a; otherwise a count-sized array is
    /// filled and the returned number of bytes is copied to offset.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        if (offset == 0)
            return (int)this.pipe.a(buffer, count);
        byte[] temp = new byte[count];
        int read = (int)this.pipe.a(temp, count);
        Array.Copy(temp, 0, buffer, offset, read);
        return read;
    }
    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }
    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }
    /// <summary>
    /// Keeps writing until count reaches 0, and a 0 return throws. Example: count 10 at offset 0
    /// with a first write of 4 leaves offset 4 and count 6, so the next pass copies bytes 4 to 9
    /// into temp.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count)
    {
        byte[] temp = null;
        while (count > 0)
        {
            int written;
            if (offset == 0)
                written = (int)this.pipe.b(buffer, count);
            else
            {
                if (temp == null)
                    temp = new byte[count];
                Array.Copy(buffer, offset, temp, 0, count);
                written = (int)this.pipe.b(temp, count);
            }
            if (written == 0)
                throw new IOException("Failed to write to a named pipe");
            offset += written;
            count -= written;
        }
    }
    public override void Close()
    {
        // Calls only pipe.c and does not call base.Close.
        this.pipe.c();
    }
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Releases the pipe source after the base Stream dispose.
        this.pipe.Dispose();
    }
}
