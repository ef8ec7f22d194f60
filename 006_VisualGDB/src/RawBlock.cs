/// <summary>
/// Decodes a byte stream whose ints are read with BitConverter in the machine's byte order. The
/// stream starts with a string table of (id, length-prefixed UTF-8 text) pairs, ended by id -1.
/// Blocks follow, each opening with a header: bit 0 means file, line and column follow, bit 1 sets
/// IsCompressed, bit 2 means another block comes after this one, and bits 3 and up give the payload
/// byte count. Header 13 therefore means location present, more blocks, and a 1-byte payload. The
/// read helpers throw "Raw block corrupt" when a read would run past the array. Null input returns
/// null.
/// </summary>
public struct RawBlock {
    public int Line;

    public int Column;

    public int Offset;

    public int Length;

    public string FileName;

    public string Tag;

    public string Payload;

    public bool IsCompressed;

    internal static int ReadInt32(byte[] data, ref int offset) {
        if (((offset + 4)
                    > data.Length)) {
            throw new System.Exception("Raw block corrupt");
        }
        int result = System.BitConverter.ToInt32(data, offset);
        offset = (offset + 4);
        return result;
    }

    internal static byte ReadByte(byte[] data, ref int offset) {
        if ((offset >= data.Length)) {
            throw new System.Exception("Raw block corrupt");
        }
        return data[offset++];
    }

    internal static string ReadString(byte[] data, ref int offset) {
        if (((offset + 4)
                    > data.Length)) {
            throw new System.Exception("Raw block corrupt");
        }
        int length = System.BitConverter.ToInt32(data, offset);
        offset = (offset + 4);
        if (((offset + length)
                    > data.Length)) {
            throw new System.Exception("Raw block corrupt");
        }
        string result = System.Text.Encoding.UTF8.GetString(data, offset, length);
        offset = (offset + length);
        return result;
    }

    public static RawBlock[] ParseBlocks(byte[] data) {
        if ((data == null)) {
            return null;
        }
        var strings = new System.Collections.Generic.Dictionary<int, string>();
        int offset = 0;
        for (;;) {
            int id = ReadInt32(data, ref offset);
            if ((id == -1)) {
                break;
            }
            strings[id] = ReadString(data, ref offset);
        }

        var blocks = new System.Collections.Generic.List<RawBlock>();
        bool hasMore;
        do {
            uint header = (uint)ReadInt32(data, ref offset);
            RawBlock block = new RawBlock();
            bool hasLocation = ((header & 1u) != 0);
            block.IsCompressed = ((header & 2u) != 0);
            hasMore = ((header & 4u) != 0);
            int payloadLength = (int)(header >> 3);
            block.Tag = strings[ReadInt32(data, ref offset)];
            block.Offset = ReadInt32(data, ref offset);
            block.Length = ReadInt32(data, ref offset);
            if (hasLocation) {
                block.FileName = strings[ReadInt32(data, ref offset)];
                block.Line = ReadInt32(data, ref offset);
                block.Column = ReadInt32(data, ref offset);
            }
            if ((payloadLength != 0)) {
                block.Payload = System.Text.Encoding.UTF8.GetString(data, offset, payloadLength);
                offset = (offset + payloadLength);
            }
            blocks.Add(block);
        } while (hasMore);
        return blocks.ToArray();
    }
}
