using System;
using System.IO;

public class NamedPipeStream : Stream
{
    public NamedPipeStream(INamedPipeConnection converter)
    {
        m_Converter = converter;
    }

    public override bool CanRead
    {
        get { return true; }
    }

    public override bool CanSeek
    {
        get { return false; }
    }

    public override bool CanWrite
    {
        get { return true; }
    }

    public override void Flush()
    {
       
    }

    public override long Length
    {
        get { throw new NotSupportedException(); }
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

    public override int Read(byte[] buffer, int offset, int count)
    {
        if(offset == 0)
        {
            // With a zero offset the caller's buffer is passed straight through, avoiding a copy.
            return m_Converter.Read(buffer, count);
        }

        //Read always places the data at the start of the buffer
        //To work with arbitrary offsets, we load the data onto a temp buffer first and then copy it
        byte[] converted = new byte[count];
        int loaded = m_Converter.Read(converted, count);
        Array.Copy(converted, 0, buffer, offset, loaded);
        return loaded;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        byte[] converted = null;
        while (count > 0)
        {
            int written;
            if (offset == 0)
            {
                // Writes repeat until everything is sent, because the pipe may take only part of
                // the data.
                written = m_Converter.Write(buffer, count);
            }
            else
            {
                //Write assumes that the input buffer starts at index 0
                //To work with arbitrary offsets, we copy the remaining data onto a temp buffer first
                if (converted == null)
                    converted = new byte[count];

                Array.Copy(buffer, offset, converted, 0, count);
                written = m_Converter.Write(converted, count);
            }

            // A zero-byte write is treated as failure, since looping again could spin forever.
            if (written == 0)
                throw new IOException("Failed to write to a named pipe");

            offset += written;
            count -= written;
        }
    }

    public override void Close()
    {
        // Close goes straight to the connection without calling base.Close, so Dispose(true) does
        // not run here.
        m_Converter.Close();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        m_Converter.Dispose();
    }

    private readonly INamedPipeConnection m_Converter;
}
