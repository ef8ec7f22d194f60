/*
 * Polls a ring buffer in target memory on a background thread, using live memory access, and
 * splits the bytes the target wrote into per-channel data. At memoryBase, word 0 holds the buffer
 * size at start and afterwards the host read offset. Word 4 holds the target write offset, whose
 * top bit flags a blocking call, word 8 the end of the last tagged packet, and buffer bytes start
 * at offset 12. Frames on MainInterfaceChannel go to a FastSemihostingMainInterface, and others
 * are raised through DataReceived. SetPaused, RequestReset and WaitForPollCycle steer the thread
 * through shared flags and the pollCycleCompleted event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VisualGDB.Backend.Embedded.Semihosting;

internal class SemihostingFastClient : IDisposable
{
	private const byte MainInterfaceChannel = 70;

	public SemihostingFastClient(EvaluationResult device, uint memoryBase, int pollInterval, SemihostingResourceManagerSettings settings, DataProducer inputProvider)
	{
		this.device = device;
		this.settings = settings;
		this.inputProvider = inputProvider;
		this.memoryBase = memoryBase;
		this.pollInterval = pollInterval;
		// Without live memory access no thread is started and the client stays inert.
		if (this.device == null)
		{
			HostHelpers.InvokeOnUiThread<int>(() =>
			{
				MessageDialogs.ShowWarning("The current debug method does not support live memory evaluation. Fast semihosting and profiling won't work with it. Please choose a different debug method.");
				return 0;
			}, false);
			return;
		}
		device.Start();
		// Word 0 is read once as the buffer size; the polling thread later overwrites it with the
		// read offset.
		bufferSize = BitConverter.ToUInt32(((IMemoryAccessor)device).Read(memoryBase, 4, false), 0);
		writeHandlerThread = new Thread(WriteHandlerThreadProc);
		writeHandlerThread.Start();
	}

	public event EventHandler<PollEventArgs> PollRequested;

	public event ChannelDataHandler DataReceived;

	private void WriteHandlerThreadProc()
	{
		uint lastReadOffset = 0;
		uint lastPacketOffset = 0;
		byte currentFd = 0;
		bool errorReported = false;

		while (!exitRequested)
		{
			try
			{
				// With a PollRequested handler or an active pause, memory is read only if the
				// handler allows it and no pause is active. A WaitForPollCycle in progress
				// (crit_num > 0) skips this check so the waiter can see a cycle complete.
				if (PollRequested != null || isRunningAsyncCommand > 0)
				{
					if (crit_num == 0)
					{
						var result = new PollEventArgs { ShouldPause = true };
						PollRequested?.Invoke(this, result);
						if (!result.ShouldPause || isRunningAsyncCommand > 0)
						{
							Thread.Sleep(10);
							continue;
						}
					}
				}

				var writeOffset = BitConverter.ToUInt32(((IMemoryAccessor)device).Read(memoryBase + 4, 4, false), 0);
				// The top bit flags a target blocked waiting for a reply; the low 31 bits are a
				// running offset that is taken modulo bufferSize below.
				bool blockingCall = (writeOffset & 0x80000000) != 0;
				writeOffset &= 0x7FFFFFFF;

				bool hasNewData = writeOffset != lastReadOffset && !resetRequested;
				// A blocking call with nothing left to read is answered by the main interface,
				// then word 4 is rewritten without the top bit.
				if (blockingCall && !hasNewData)
				{
					try
					{
						if (mainInterface == null)
							throw new Exception(string.Format("The running embedded project has initiated a blocking semihosting call without properly initializing the advanced smihosting state ({0}).\r\nPlease try stopping the debug session and check the project for errors.", writeOffset));

						mainInterface.ProcessBlockingCall();
						device.Write(memoryBase + 4, BitConverter.GetBytes(writeOffset));
					}
					catch (Exception ex)
					{
						// Only the first failure is shown; later ones retry every 100 ms without a
						// message.
						if (!errorReported)
						{
							HostHelpers.InvokeOnUiThread<int>(() =>
							{
								MessageDialogs.ShowWarning(ex.Message);
								return 0;
							}, false);
						}
						errorReported = true;
						Thread.Sleep(100);
						continue;
					}
				}

				bool hasPendingRequests = mainInterface?.HasPendingRequests() ?? false;
				if (!hasNewData)
				{
					// The reset happens only on a cycle with no new data: offsets and channel are
					// zeroed, the main interface is dropped and read offset 0 is written back.
					if (resetRequested)
					{
						lastReadOffset = 0;
						lastPacketOffset = 0;
						currentFd = 0;
						mainInterface?.Dispose();
						mainInterface = null;
						device.Write(memoryBase, BitConverter.GetBytes(lastReadOffset));
						resetRequested = false;
					}

					// Tells WaitForPollCycle that an idle cycle has completed.
					pollCycleCompleted.Set();
					// There is no sleep while requests or a blocking call are pending, so replies
					// go out at once.
					if (PollInterval > 0 && !hasPendingRequests && !blockingCall)
						Thread.Sleep(PollInterval);
					continue;
				}

				// Records bytes per cycle in a 16-entry ring for GetStatistics.
				updateArraySend[arrayIndex++ % updateArraySend.Length] = writeOffset - lastReadOffset;

				var packetEndOffset = BitConverter.ToUInt32(((IMemoryAccessor)device).Read(memoryBase + 8, 4, false), 0);
				// If the target has closed a packet beyond the write offset, reading extends to
				// that packet's end.
				if (packetEndOffset != lastPacketOffset && packetEndOffset > writeOffset)
					writeOffset = packetEndOffset;

				uint ringBufferEndOffset = writeOffset % bufferSize;
				uint ringBufferStartOffset = lastReadOffset % bufferSize;

				uint length;
				byte[] buffer;
				// A wrapped range is read in two parts. Example: bufferSize 100, read offset 90,
				// write offset 110 gives 10 bytes from position 90, then 10 from position 0. Equal
				// positions mean a full buffer, read in full.
				if (ringBufferEndOffset <= ringBufferStartOffset)
				{
					uint firstPart = bufferSize - ringBufferStartOffset;
					buffer = ((IMemoryAccessor)device).Read(memoryBase + ringBufferStartOffset + 12, (int)firstPart, false);
					uint secondPart = ringBufferEndOffset;
					byte[] tail = ((IMemoryAccessor)device).Read(memoryBase + 12, (int)secondPart, false);
					Array.Resize(ref buffer, (int)(firstPart + secondPart));
					tail.CopyTo(buffer, (int)firstPart);
					length = firstPart + secondPart;
				}
				else
				{
					length = ringBufferEndOffset - ringBufferStartOffset;
					buffer = ((IMemoryAccessor)device).Read(memoryBase + ringBufferStartOffset + 12, (int)length, false);
				}

				Stack<FrameRecord> stack = new Stack<FrameRecord>();

				// Trailers are parsed backward from the packet end. If the last byte's top bit is
				// set, a 2-byte trailer holds the tag plus an 8-bit length. Otherwise, bit 23 set
				// gives a 4-byte trailer with a 23-bit length, and clear gives a 5-byte trailer
				// with a 32-bit length. Each step moves back by payload plus trailer, and the
				// stack yields them in forward order.
				if (packetEndOffset != lastPacketOffset)
				{
					uint offset = packetEndOffset;
					while (offset > lastReadOffset)
					{
						uint packetOffset = offset - lastReadOffset;
						// The walk stops at a trailer that would lie before the read start or past
						// the bytes read.
						if (packetOffset < 2 || packetOffset > buffer.Length)
							break;

						byte value = buffer[(int)packetOffset - 1];
						uint lengthValue;
						FrameRecord packet;
						if ((value & 0x80) != 0)
						{
							lengthValue = buffer[(int)packetOffset - 2];
							packet = new FrameRecord { Tag = (byte)(value & 0x7f), Offset = packetOffset - 2, Length = 2 };
						}
						else
						{
							if (packetOffset < 4)
								break;	//Cannot compute length

							uint header = BitConverter.ToUInt32(buffer, (int)packetOffset - 4);
							if ((header & 0x800000) != 0)
							{
								lengthValue = header & 0x7FFFFF;
								packet = new FrameRecord { Tag = value, Offset = packetOffset - 4, Length = 4 };
							}
							else
							{
								if (packetOffset < 5)
									break;	//Cannot compute length
								lengthValue = BitConverter.ToUInt32(buffer, (int)packetOffset - 5);
								packet = new FrameRecord { Tag = value, Offset = packetOffset - 5, Length = 5 };
							}
						}

						stack.Push(packet);
						offset -= (lengthValue + packet.Length);
					}

					lastPacketOffset = packetEndOffset;
				}

				// With no trailer in range, every byte continues the current channel.
				if (stack.Count == 0)
					processLastPacket(currentFd, buffer, 0, buffer.Length);
				else
				{
					int pos = 0;
					foreach (var pkt in stack)
					{
						// Bytes before each trailer go to the channel current at that point, and
						// the trailer's tag then becomes current.
						processLastPacket(currentFd, buffer, pos, (int)pkt.Offset - pos);
						currentFd = pkt.Tag;
						pos = (int)pkt.Offset + pkt.Length;
					}
					if (pos != buffer.Length)
						processLastPacket(currentFd, buffer, pos, buffer.Length - pos);
				}

				lastReadOffset += length;
				// A reset requested during this cycle skips the offset write; the next cycle sees
				// no new data and performs the reset.
				if (resetRequested)
					continue;

				//Writes the updated offset to the device
				device.Write(memoryBase, BitConverter.GetBytes(lastReadOffset));
			}
			catch (Exception ex)
			{
				Logger.Log3.LogException(ex, "Fast Semihosting Client Exception");
			}
		}
	}

	private void processLastPacket(byte fd, byte[] data, int offset, int length)
	{
		if (fd == MainInterfaceChannel)
		{
			// Created on its first frame and dropped again on reset.
			if (mainInterface == null)
				mainInterface = new FastSemihostingMainInterface(device, settings, inputProvider);
			mainInterface.HandleRequest(data, offset, length);
			return;
		}
		DataReceived?.Invoke(this, fd, data, offset, length);
	}

	public void SetPaused(bool pause)
	{
		// Pausing first waits for a full poll cycle so no read is in flight, then raises the
		// counter that idles the thread; unpausing lowers it but not below zero.
		if (pause)
		{
			WaitForPollCycle();
			Interlocked.Increment(ref isRunningAsyncCommand);
		}
		else
		{
			if (isRunningAsyncCommand > 0)
				Interlocked.Decrement(ref isRunningAsyncCommand);
		}
	}

	public void Dispose()
	{
		exitRequested = true;
		mainInterface?.Dispose();
	}

	public BufferStatistics GetStatistics()
	{
		uint sum = 0;
		for (int i = 0; i < updateArraySend.Length; i++)
			sum += updateArraySend[i];
		// Averages the last 16 per-cycle deltas; unfilled entries count as 0.
		return new BufferStatistics { BufferSize = (int)bufferSize, AverageDelta = (int)sum / updateArraySend.Length };
	}

	public int PollInterval
	{
		get { return pollInterval; }
	}

	//Waits until the polling thread completes a cycle. It must not be run on the polling thread.
	public void WaitForPollCycle()
	{
		object lockObj = waitLock;
		Monitor.Enter(lockObj);
		try
		{
			// On the polling thread the event would never be set while waiting, so it returns at
			// once.
			if (Thread.CurrentThread == writeHandlerThread)
				return;
			try
			{
				// Raising crit_num lets the thread pass its pause check; this returns after the
				// next idle cycle, or once exitRequested is set, and waitLock keeps callers one at
				// a time.
				crit_num++;
				pollCycleCompleted.Reset();
				while (!exitRequested)
				{
					if (pollCycleCompleted.WaitOne(100))
						return;
				}
			}
			finally
			{
				crit_num--;
			}
		}
		finally
		{
			Monitor.Exit(lockObj);
		}
	}

	public void RequestReset()
	{
		// Clearing the pause count keeps the thread running so it can carry out the reset, which
		// the following wait covers.
		resetRequested = true;
		isRunningAsyncCommand = 0;
		WaitForPollCycle();
	}

	//Represents an event that provides information about the processing
	public class PollEventArgs : EventArgs
	{
		public bool ShouldPause;
	}

	public delegate void ChannelDataHandler(SemihostingFastClient sender, int fd, byte[] data, int offset, int length);

	/// <summary>
	/// Trailer position within the bytes read this cycle, its channel tag and its size in bytes (2,
	/// 4 or 5).
	/// </summary>
	private struct FrameRecord
	{
		public uint Offset;
		public byte Tag;
		public byte Length;
	}

	public struct BufferStatistics
	{
		public int AverageDelta;
		public int BufferSize;
	}

	//Fields
	private bool exitRequested;
	private readonly EvaluationResult device;
	private readonly SemihostingResourceManagerSettings settings;
	private readonly DataProducer inputProvider;
	private readonly uint memoryBase;
	private readonly Thread writeHandlerThread;
	private readonly uint bufferSize;
	private int arrayIndex = 0;
	private FastSemihostingMainInterface mainInterface;

	//Used for asynchronous operations
	private int isRunningAsyncCommand = 0;
	/// <summary>
	/// Set by RequestReset and cleared by the polling thread once the reset is done.
	/// </summary>
	private bool resetRequested;
	/// <summary>
	/// Number of WaitForPollCycle callers in progress.
	/// </summary>
	private int crit_num;
	private readonly int pollInterval;

	private uint[] updateArraySend = new uint[16];
	/// <summary>
	/// Reset by each waiter and set on every idle cycle.
	/// </summary>
	private ManualResetEvent pollCycleCompleted = new ManualResetEvent(false);
	private object waitLock = new object();
}
