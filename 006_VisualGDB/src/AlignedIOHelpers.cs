using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine;

/// <summary>
/// Splits live memory reads and writes into blocks that the memory evaluator can carry out with
/// its supported access sizes, and runs batches of such blocks.
/// </summary>
internal static class AlignedIOHelpers
{
    /// <summary>
    /// Splits <paramref name="size"/> bytes at <paramref name="address"/> into requests: each
    /// place is accessed with the largest supported word size that it is aligned to and that
    /// fits the bytes left; consecutive words of one size form one request. Bytes that no
    /// supported size fits are accessed byte by byte.
    /// </summary>
    public static AlignedIORequest[] SplitIntoBlockAlignedRequests(int[] supportedSizes, ulong address, LiveMemoryIODirection direction, byte[] buffer, int offset, int size, object tag)
    {
        int[] sizes = (supportedSizes ?? new int[0]).Where(s => s > 0).Distinct().OrderByDescending(s => s).ToArray();
        var result = new List<AlignedIORequest>();
        ulong position = address;
        int done = 0;
        while (done < size)
        {
            int wordSize = PickWordSize(sizes, position, size - done);
            int count = 1;
            while (done + (count + 1) * wordSize <= size && PickWordSize(sizes, position + (ulong)(count * wordSize), size - done - count * wordSize) == wordSize)
                count++;

            result.Add(new AlignedIORequest
            {
                Address = position,
                Direction = direction,
                WordSize = wordSize,
                WordCount = count,
                Buffer = buffer,
                BufferOffset = offset + done,
                Tag = tag,
            });
            position += (ulong)(count * wordSize);
            done += count * wordSize;
        }
        return result.ToArray();
    }

    static int PickWordSize(int[] sizesDescending, ulong position, int bytesLeft)
    {
        foreach (int wordSize in sizesDescending)
            if (wordSize <= bytesLeft && position % (ulong)wordSize == 0)
                return wordSize;
        return 1;
    }

    /// <summary>
    /// Runs the requests: in one batch when the evaluator takes batches, otherwise one by one.
    /// Each request gets its WordsDone (and ErrorDetails when it stops short). Returns the number
    /// of requests as Width and the number of bytes transferred as Height.
    /// </summary>
    public static GridSize ExecuteRequests(ILiveMemoryEvaluator evaluator, AlignedIORequest[] requests, AlignedIOMode mode)
    {
        bool batched = false;
        if (evaluator is ILiveMemoryEvaluator2 batchEvaluator)
        {
            try
            {
                batched = batchEvaluator.RunMultipleIORequests(requests);
            }
            catch (Exception ex)
            {
                foreach (var rq in requests)
                    rq.ErrorDetails = ex.Message;
            }
        }

        if (!batched)
            foreach (var rq in requests)
                Execute(evaluator, rq);

        int bytes = 0;
        foreach (var rq in requests)
            bytes += rq.WordsDone * rq.WordSize;
        return new GridSize { Width = requests.Length, Height = bytes };
    }

    static void Execute(ILiveMemoryEvaluator evaluator, AlignedIORequest rq)
    {
        int length = rq.WordSize * rq.WordCount;
        rq.WordsDone = 0;
        try
        {
            if (rq.Direction == LiveMemoryIODirection.Write)
            {
                evaluator.WriteMemory(rq.Address, rq.Buffer, rq.BufferOffset, length);
                rq.WordsDone = rq.WordCount;
                rq.ErrorDetails = null;
            }
            else if (rq.Direction == LiveMemoryIODirection.Read || rq.Direction == LiveMemoryIODirection.PartialRead)
            {
                byte[] data = evaluator.ReadMemory(rq.Address, length) ?? new byte[0];
                int copied = Math.Min(data.Length, length);
                Array.Copy(data, 0, rq.Buffer, rq.BufferOffset, copied);
                rq.WordsDone = copied / rq.WordSize;
                rq.ErrorDetails = rq.WordsDone == rq.WordCount ? null : string.Format("read {0} of {1} bytes at 0x{2:x8}", copied, length, rq.Address);
            }
            else
                rq.ErrorDetails = "Invalid memory access direction";
        }
        catch (Exception ex)
        {
            rq.ErrorDetails = ex.Message;
        }
    }
}
