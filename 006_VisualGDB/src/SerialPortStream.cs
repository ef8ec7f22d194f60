using System;
using System.IO;
using System.IO.Ports;

/// <summary>
/// The data stream of an open serial port, with control of its DTR and RTS lines (used by board
/// reset sequences). Disposing the stream closes the port.
/// </summary>
public class SerialPortStream : Stream
{
	public enum ControlLineAction
	{
		SetDtr,
		ClearDtr,
		SetRts,
		ClearRts,
	}

	readonly SerialPort _Port;

	public SerialPortStream(SerialPort port)
	{
		_Port = port ?? throw new ArgumentNullException(nameof(port));
		if (!_Port.IsOpen)
			_Port.Open();
	}

	public void SetControlLine(ControlLineAction action)
	{
		switch (action)
		{
			case ControlLineAction.SetDtr:
				_Port.DtrEnable = true;
				break;
			case ControlLineAction.ClearDtr:
				_Port.DtrEnable = false;
				break;
			case ControlLineAction.SetRts:
				_Port.RtsEnable = true;
				break;
			case ControlLineAction.ClearRts:
				_Port.RtsEnable = false;
				break;
			default:
				throw new ArgumentOutOfRangeException(nameof(action));
		}
	}

	public override bool CanRead => _Port.IsOpen;
	public override bool CanWrite => _Port.IsOpen;
	public override bool CanSeek => false;

	public override long Length => throw new NotSupportedException();

	public override long Position
	{
		get { throw new NotSupportedException(); }
		set { throw new NotSupportedException(); }
	}

	/// <summary>Blocks until at least one byte arrives (or the port's read timeout passes).</summary>
	public override int Read(byte[] buffer, int offset, int count)
	{
		return _Port.Read(buffer, offset, count);
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		_Port.Write(buffer, offset, count);
	}

	public override void Flush()
	{
		_Port.BaseStream.Flush();
	}

	public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

	public override void SetLength(long value) => throw new NotSupportedException();

	protected override void Dispose(bool disposing)
	{
		if (disposing)
			_Port.Dispose();
		base.Dispose(disposing);
	}
}
