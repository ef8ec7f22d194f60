/// <summary>
/// One step of a trace layout: the flat list of items that says which bytes a tracepoint
/// captures from the target. Items are read in order from a current address and offset; an
/// ArrayItem, PointerItem or IndirectItem opens a group of the items that follow it, which runs
/// to its matching EndItem.
/// </summary>
public abstract class LayoutItem
{
    /// <summary>Copies _size bytes at the current offset into the packet and moves past them.</summary>
    public class RawBytesItem : LayoutItem
    {
        public readonly uint _size;

        public RawBytesItem(uint size)
        {
            _size = size;
        }
    }

    /// <summary>Moves the current offset by _skipAmount bytes without capturing them.</summary>
    public class SkipItem : LayoutItem
    {
        public readonly uint _skipAmount;

        public SkipItem(uint skipAmount)
        {
            _skipAmount = skipAmount;
        }
    }

    /// <summary>
    /// Captures the group that follows once for each of _numRepeats elements of _size bytes,
    /// the first one _offset bytes from the current address.
    /// </summary>
    public class ArrayItem : LayoutItem
    {
        public readonly uint _numRepeats;
        public readonly uint _offset;
        public readonly uint _size;

        public ArrayItem(uint numRepeats, uint offset, uint size)
        {
            _numRepeats = numRepeats;
            _offset = offset;
            _size = size;
        }
    }

    /// <summary>The bytes around a pointer's target that must be readable for the pointer to count as valid.</summary>
    public struct ValidRange
    {
        public int _lower;
        public int _upper;

        public ValidRange(int lower, int upper)
        {
            _lower = lower;
            _upper = upper;
        }
    }

    /// <summary>
    /// Reads the pointer _offset bytes from the current address. When the range _valid around
    /// its target can be read, the packet gets 1 and the group that follows is captured at the
    /// target; otherwise the packet gets 0 and the group is skipped.
    /// </summary>
    public class PointerItem : LayoutItem
    {
        public readonly uint _offset;
        public readonly ValidRange _valid;

        public PointerItem(uint offset, ValidRange valid)
        {
            _offset = offset;
            _valid = valid;
        }
    }

    /// <summary>Captures the group that follows at the fixed address _parentOffset.</summary>
    public class IndirectItem : LayoutItem
    {
        public readonly ulong _parentOffset;

        public IndirectItem(ulong parentOffset)
        {
            _parentOffset = parentOffset;
        }
    }

    /// <summary>
    /// Captures the zero-terminated string _stringOffset bytes from the current address, at most
    /// _maxLength characters (a negative _maxLength means the target's MaxStringSize).
    /// </summary>
    public class StringItem : LayoutItem
    {
        public readonly uint _stringOffset;
        public readonly int _maxLength;

        public StringItem(uint stringOffset, int maxLength)
        {
            _stringOffset = stringOffset;
            _maxLength = maxLength;
        }
    }

    /// <summary>Closes the group opened by the nearest ArrayItem, PointerItem or IndirectItem.</summary>
    public class EndItem : LayoutItem
    {
    }
}
