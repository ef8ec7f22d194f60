using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine.Tracing;

class PointerGraphSerializer
{
    readonly ProcessMemoryReader _memoryAccessor;
    readonly TraceTargetParameters _targetParameters;
    readonly LayoutItem[] _components;

    int _currentComponentIndex = 0;
    List<byte> _packetData;
    byte[] _readMemoryBuffer = new byte[8];

    public PointerGraphSerializer(ProcessMemoryReader memoryAccessor, TraceTargetParameters targetParameters, LayoutItem[] components)
    {
        this._memoryAccessor = memoryAccessor;
        this._targetParameters = targetParameters;
        this._components = components;
    }

    public byte[] Serialize()
    {
        this._currentComponentIndex = 0;
        this._packetData = new List<byte>();

        // ulong.MaxValue marks the top-level context as having no address, so raw or skip items
        // outside any pointer or array group throw instead of reading.
        this.SerializeComponentGroup(new ReadContext() { Address = ulong.MaxValue });

        return this._packetData.ToArray();
    }

    // Returns buffer large enough to read desiredSize bytes
    byte[] getReadBuffer(int desiredSize)
    {
        if (this._readMemoryBuffer.Length < desiredSize)
        {
            this._readMemoryBuffer = new byte[desiredSize];
        }

        return this._readMemoryBuffer;
    }

    // Serializes a group of related components
    void SerializeComponentGroup(ReadContext context)
    {
        while (this._currentComponentIndex < this._components.Length)
        {
            var currentComponent = this._components[this._currentComponentIndex];

            if (currentComponent is LayoutItem.RawBytesItem)
            {
                var constant = (LayoutItem.RawBytesItem)currentComponent;

                // Copy the raw bytes at the current position of the target into the buffer

                if (!context.IsValid)
                    throw new Exception("Invalid context");

                // A short read throws, so the packet always matches the layout.
                var bytesRead = _memoryAccessor.ReadMemory(context.Address + context.Offset, getReadBuffer((int)constant._size), 0, (int)constant._size);
                if (bytesRead != (int)constant._size)
                    throw new Exception(string.Format("Failed to read memory at 0x{0:x8}", context.Address + context.Offset));

                for (var i = 0; i < bytesRead; i++)
                    this._packetData.Add(this._readMemoryBuffer[i]);

                // Offset moves by the full item size.
                context.Offset += constant._size;

            }
            else if (currentComponent is LayoutItem.SkipItem)
            {
                var byteSkip = (LayoutItem.SkipItem)currentComponent;

                if (!context.IsValid)
                    throw new Exception("Invalid context");

                // Skip bytes in the context
                context.Offset += byteSkip._skipAmount;

            }
            else if (currentComponent is LayoutItem.ArrayItem)
            {
                var repeat = (LayoutItem.ArrayItem)currentComponent;

                this._currentComponentIndex++;
                var firstComponentIndex = this._currentComponentIndex;

                // We will serialize the struct (n) times in the target, using the same component group
                for (uint i = 0; i < repeat._numRepeats; i++)
                {
                    // Reset the component index back to the first component in the group we need to serialize
                    this._currentComponentIndex = firstComponentIndex;

                    // Initialize a new sub-context for this repeat
                    var subContext = new ReadContext()
                    {
                        Address = context.Address + repeat._offset + repeat._size * i,
                        Offset = 0
                    };

                    // Each repeat rewinds to the same first item, so the group is walked once per
                    // element; with zero repeats the group's items are skipped instead.
                    this.SerializeComponentGroup(subContext);
                }

                if (repeat._numRepeats == 0)
                    this.SkipInvalidPointerData();
            }
            else if (currentComponent is LayoutItem.PointerItem)
            {
                var pointerComponent = (LayoutItem.PointerItem)currentComponent;

                this._currentComponentIndex++;

                // Read the pointer value, which must be in the target
                this._memoryAccessor.ReadMemory(context.Address + pointerComponent._offset, this._readMemoryBuffer, 0, this._targetParameters.PointerSize);

                // Pointers narrower than 8 bytes are zero-extended, e.g. a 4-byte pointer fills
                // bytes 0 to 3 and bytes 4 to 7 are cleared before the 64-bit decode.
                for (var i = this._targetParameters.PointerSize; i < 8; i++)
                    this._readMemoryBuffer[i] = 0;

                // The first PointerSize bytes are decoded as little-endian on common platforms,
                // since BitConverter follows the host byte order.
                var pointedAt = BitConverter.ToUInt64(this._readMemoryBuffer, 0);

                // Read to see if we can access the pointed-at value
                if (this._memoryAccessor.CanAccessMemory(pointedAt + (uint)pointerComponent._valid._lower, pointerComponent._valid._upper - pointerComponent._valid._lower))
                {
                    // We can - mark the pointer as valid, then serialize the contents
                    this._packetData.Add(1);
                    // A pointer's target is read as a fresh group with Offset zero; its items run
                    // until the matching EndItem, which returns here with the index on that
                    // EndItem.
                    this.SerializeComponentGroup(new ReadContext() { Address = pointedAt });
                }
                else
                {
                    // We can't - mark the pointer is invalid then skip serialization
                    this._packetData.Add(0);
                    // Leaves the index on the EndItem that closes this pointer's group, so the
                    // shared increment below steps past it just as a read target would.
                    this.SkipInvalidPointerData();
                }

            }
            else if (currentComponent is LayoutItem.IndirectItem)
            {
                var structComponent = (LayoutItem.IndirectItem)currentComponent;
                
                this._currentComponentIndex++;

                // The new context's address is _parentOffset itself, not added to the current
                // address.
                this.SerializeComponentGroup(new ReadContext() { Address = structComponent._parentOffset });

            }
            else if (currentComponent is LayoutItem.StringItem)
            {
                var bspStringComponent = (LayoutItem.StringItem)currentComponent;

                uint stringLength = 0;
                while (true)
                {
                    // A negative _maxLength means the target's MaxStringSize applies.
                    var maxLength = bspStringComponent._maxLength < 0 ? this._targetParameters.MaxStringSize : bspStringComponent._maxLength;

                    // At the limit a zero byte is written in place of a terminator, so each string
                    // in the packet always ends with 0; a limit of 0 yields just that byte.
                    if (stringLength == maxLength)
                    {
                        this._readMemoryBuffer[0] = 0;
                        this._packetData.Add(0);
                        break;
                    }
                    else if (this._memoryAccessor.ReadMemory(context.Address + bspStringComponent._stringOffset + stringLength, this._readMemoryBuffer, 0, 1) != 1)
                    {
                        throw new Exception(string.Format("Failed to read memory at 0x{0:x8}", context.Address + bspStringComponent._stringOffset + stringLength));
                    }

                    this._packetData.Add(this._readMemoryBuffer[0]);

                    if (this._readMemoryBuffer[0] == 0)
                        break;

                    stringLength++;
                }

            }
            else if (currentComponent is LayoutItem.EndItem)
            {
                break;
            }

            this._currentComponentIndex++;

        }
    }

    // Skip over component data belonging to an invalid pointer
    void SkipInvalidPointerData()
    {
        var structDepth = 0;

        while (this._currentComponentIndex < this._components.Length)
        {
            var currentComponent = this._components[this._currentComponentIndex];

            // Each nested opener must be balanced by its own EndItem before the EndItem of the
            // skipped group is reached.
            if (currentComponent is LayoutItem.ArrayItem || currentComponent is LayoutItem.PointerItem || currentComponent is LayoutItem.IndirectItem)
            {
                structDepth++;
            }
            else if (currentComponent is LayoutItem.EndItem)
            {
                // Post-decrement: the loop stops on the EndItem met at depth zero, leaving the
                // index on it.
                if (structDepth-- == 0)
                    break;
            }

            this._currentComponentIndex++;
        }
    }

    struct ReadContext
    {
        public ulong Address;
        public uint Offset;

        public bool IsValid { get { return this.Address != ulong.MaxValue; } }
    }

}
