/*
 * Decodes a registration blob and rebuilds the mask needed to recover its signature. The
 * constructor undoes a repeating XOR, reads a 20-byte header and two NUL-terminated UTF-8 strings,
 * then takes the next 128 bytes as the signature. Its keyMask comes from MD5 rounds over the
 * header and strings, a BlockCipher block, the "RegistrationKey" registry bytes and a version
 * word. Bytes after the signature may carry an attachment. DecryptSignature must run before
 * IsSignatureValid, because only it replaces the stored signature with its masked, transformed
 * form.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

class RegistrationKey
{
    public readonly int Edition;
    public readonly uint Serial;
    public readonly uint Features;
    public readonly DateTime IssueDate;
    public readonly string UserName;
    public readonly string ContactEmail;
    /// <summary>
    /// Filled only if the constructor gets past the registry check and the length checks; otherwise
    /// it stays null and DecryptSignature cannot use it.
    /// </summary>
    byte[] keyMask;
    byte[] signature;
    /// <summary>
    /// Offset in the decoded buffer where the 128-byte signature begins, one past the second NUL.
    /// </summary>
    int readPosition;
    public readonly SourceFileEntry Attachment;

    // placeholder key table
    internal static readonly byte[] XorKeyTable = new byte[] {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    };

    public byte[] Signature
    {
        get { return signature; }
    }

    /// <summary>
    /// Reads four bytes in machine byte order and advances a past them, so consecutive calls walk
    /// the header in order.
    /// </summary>
    int ReadInt32(byte[] b, ref int a)
    {
        int ret = BitConverter.ToInt32(b, a);
        a += 4;
        return ret;
    }

    uint ReadUInt32(byte[] b, ref int a)
    {
        uint ret = BitConverter.ToUInt32(b, a);
        a += 4;
        return ret;
    }

    public int ReadPosition
    {
        get { return readPosition; }
        private set { readPosition = value; }
    }

    public RegistrationKey(byte[] buf)
    {
        // The clone keeps the XOR decoding from changing the caller's array.
        buf = (byte[])buf.Clone();
        int pos;
        for (pos = 0; pos < buf.Length; pos++)
            buf[pos] ^= XorKeyTable[pos % XorKeyTable.Length];
        // The list copy exists for IndexOf with a start index, which finds the NUL terminators
        // below.
        List<byte> buf2 = new List<byte>(buf);

        // The header is five 4-byte fields at offsets 0, 4, 8, 12 and 16, so idx is 20 afterwards.
        int idx = 0;
        int k = ReadInt32(buf, ref idx);
        Edition = ReadInt32(buf, ref idx);
        Serial = ReadUInt32(buf, ref idx);
        uint q = ReadUInt32(buf, ref idx);
        Features = ReadUInt32(buf, ref idx);

        // The result is null when the value is absent or not a byte array.
        byte[] h = HostHelpers.OpenSettingsKey(true).GetValue("RegistrationKey") as byte[];

        try {
            // are the key bytes valid?
            for (pos = 12 ; pos < 24 ; ++pos)
            {
                // The sum is taken as int, so there is no byte wraparound: for pos=12 the test is
                // h[12] == h[6] + h[0]. On a mismatch the constructor returns with IssueDate, the
                // strings, signature and keyMask left unset. A missing or short h throws, which is
                // caught, and parsing continues.
                if (h[pos] != h[pos / 2] + h[pos - 12])
                    return;
            }
        } catch {
            // if the key is missing, just continue
        }
        DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        DateTime tmp = Epoch.ToLocalTime();
        // q counts seconds from the epoch converted to local time, so q=86400 gives one day after
        // that local epoch.
        IssueDate = tmp.AddSeconds(q);

        // For decoded bytes "ab\0c\0" starting at idx 20, ename is 22 and key is 24, giving
        // UserName "ab" and ContactEmail "c".
        int ename = buf2.IndexOf(0, idx);
        if (ename == -1)
            throw new Exception("Invalid registration key");
        UserName = Encoding.UTF8.GetString(buf, idx, ename - idx);
        int key = buf2.IndexOf(0, ename + 1);
        if (key == -1)
            throw new Exception("Invalid registration key");
        ContactEmail = Encoding.UTF8.GetString(buf, ename + 1, key - ename - 1);

        int bln = buf.Length - key - 1;
        // At least 128 bytes must follow the second NUL for the signature, or the key is rejected.
        if (bln < 128)
            throw new Exception("Invalid registration key");
        signature = new byte[128];
        for (pos = 0; pos < 128; pos++)
            signature[pos] = buf[key + pos + 1];

        idx = key + 1;
        ReadPosition = idx;

        int rounds = 8;
        keyMask = new byte[128];
        Match ver = new Regex("([0-9]+)\\.([0-9]+)").Match("4.1");
        // For "4.1" this gives (4 << 8) | 1 = 1025, which becomes 0x04010000 after the later shift
        // by 16.
        int verNum = int.Parse(ver.Groups[1].ToString()) << 8 | int.Parse(ver.Groups[2].ToString());
        PrefixedDigest pd = new PrefixedDigest();
        BlockCipher cipher = new BlockCipher(((BigIntegerHolder)LicenseManager2.Instance.Client).a.ToByteArray(), pd.Digest);
        // Seed layout: bytes 0..key of buf, then 16 cipher bytes XORed with MaskTable.a, 12 bytes
        // for h, then the 4-byte version word at the end.
        byte[] seed = new byte[key + 1 + 16 + 12 + 4];
        Array.Copy(buf, seed, idx);
        int off = key + 1;
        byte[] block = cipher.c();
        for (pos = 0; pos < 16; pos++)
            seed[off + pos] = (byte)(block[pos] ^ MaskTable.a[pos]);
        h.CopyTo(seed, off + 16);
        BitConverter.GetBytes(verNum << 16).CopyTo(seed, off + 16 + 12);
        // The same chain as KeyChecker: the first 16 bytes hash the whole seed, and each later
        // block hashes all keyMask bytes before it.
        ComputeMd5Into(seed, seed.Length, keyMask, 0);
        for (pos = 1; pos < rounds; pos++)
            ComputeMd5Into(keyMask, pos * 16, keyMask, pos * 16);

        idx += 128;

        // Nothing follows the signature, so there is no attachment.
        if (idx >= buf.Length)
            return;

        try {
            for (pos = idx; pos < buf.Length; ++pos)
                buf[pos] ^= (byte)(XorKeyTable[pos % XorKeyTable.Length] ^ XorKeyTable[(pos - idx) % XorKeyTable.Length]);
            uint version = ReadUInt32(buf, ref idx);
            // The layout is the magic word, three Int32 lengths, then name, path and content back
            // to back. A bad length throws inside the try, which can leave Attachment partly
            // filled.
            if (version == 4047483250u)
            {
                int SzName = ReadInt32(buf, ref idx);
                int SzDesc = ReadInt32(buf, ref idx);
                int SzData = ReadInt32(buf, ref idx);
                Attachment = new SourceFileEntry();
                Attachment.Name = Encoding.UTF8.GetString(buf, idx, SzName);
                Attachment.Path = Encoding.UTF8.GetString(buf, idx + SzName, SzDesc);
                Attachment.Content = new byte[SzData];
                Array.Copy(buf, idx + SzName + SzDesc, Attachment.Content, 0, SzData);
            }
        } catch {}
    }

    /// <summary>
    /// The digest is computed before it is copied, so c and a may be the same array. Only the first
    /// d bytes of c are hashed, and 16 bytes are written at a[b].
    /// </summary>
    public static void ComputeMd5Into(byte[] c, int d, byte[] a, int b)
    {
        MD5 f = MD5.Create();
        f.ComputeHash(c, 0, d).CopyTo(a, b);
    }

    /// <summary>
    /// Each call transforms the current signature again, so calling it twice does not give the same
    /// result as one call.
    /// </summary>
    public void DecryptSignature()
    {
        byte[] a = new byte[128];
        FillKeyTable(a);
        byte[] b = new byte[128];
        b[127] = b[125] = 1;
        signature = CipherHelper.c(signature, a, b);
        for (int i = 0; i < signature.Length; i++)
            signature[i] ^= keyMask[i];
    }

    /// <summary>
    /// Writes fixed values at fixed indices, so a must hold at least 128 bytes.
    /// </summary>
    internal static void FillKeyTable(byte[] a)
    {
        a[0x35] = 0x4f;
        a[0x10] = 0xd1;
        a[0x1a] = 0xb2;
        a[0x06] = 0x18;
        a[0x58] = 0x96;
        a[0x42] = 0xc1;
        a[0x5c] = 0x2c;
        a[0x28] = 0x0b;
        a[0x6f] = 0x8f;
        a[0x50] = 0x25;
        a[0x7d] = 0x53;
        a[0x53] = 0x0e;
        a[0x15] = 0xa1;
        a[0x4a] = 0xf1;
        a[0x3d] = 0x78;
        a[0x18] = 0x4d;
        a[0x2b] = 0x95;
        a[0x2d] = 0x33;
        a[0x01] = 0xc4;
        a[0x25] = 0x4c;
        a[0x73] = 0x87;
        a[0x77] = 0xbf;
        a[0x20] = 0x87;
        a[0x3b] = 0x25;
        a[0x2c] = 0xd2;
        a[0x1d] = 0x6c;
        a[0x5f] = 0xae;
        a[0x1e] = 0x5b;
        a[0x03] = 0x9b;
        a[0x43] = 0xc9;
        a[0x29] = 0xf3;
        a[0x17] = 0x1c;
        a[0x4c] = 0x8c;
        a[0x12] = 0x8c;
        a[0x72] = 0x2b;
        a[0x7e] = 0xe5;
        a[0x32] = 0x11;
        a[0x38] = 0xee;
        a[0x1b] = 0x62;
        a[0x47] = 0x02;
        a[0x2a] = 0x27;
        a[0x2f] = 0x82;
        a[0x19] = 0x43;
        a[0x6a] = 0xc1;
        a[0x79] = 0xe6;
        a[0x4b] = 0xd6;
        a[0x57] = 0xfd;
        a[0x52] = 0xcd;
        a[0x70] = 0x59;
        a[0x07] = 0xe0;
        a[0x14] = 0x3e;
        a[0x00] = 0xce;
        a[0x13] = 0x6e;
        a[0x45] = 0x93;
        a[0x02] = 0x31;
        a[0x65] = 0xf0;
        a[0x44] = 0x80;
        a[0x0b] = 0xfa;
        a[0x5b] = 0x9e;
        a[0x63] = 0xa2;
        a[0x0f] = 0x7b;
        a[0x55] = 0x64;
        a[0x7a] = 0xc9;
        a[0x62] = 0x9d;
        a[0x41] = 0xc5;
        a[0x68] = 0xb7;
        a[0x7c] = 0xb7;
        a[0x33] = 0x8f;
        a[0x1c] = 0x05;
        a[0x54] = 0x9e;
        a[0x48] = 0x49;
        a[0x71] = 0x6f;
        a[0x64] = 0x5d;
        a[0x34] = 0xcf;
        a[0x2e] = 0xc0;
        a[0x04] = 0x15;
        a[0x5e] = 0xbb;
        a[0x75] = 0x0b;
        a[0x31] = 0x45;
        a[0x1f] = 0x88;
        a[0x26] = 0xaa;
        a[0x08] = 0x84;
        a[0x37] = 0xfd;
        a[0x3a] = 0x48;
        a[0x4d] = 0x6c;
        a[0x16] = 0x64;
        a[0x5d] = 0x2b;
        a[0x6b] = 0xa2;
        a[0x4e] = 0x42;
        a[0x6c] = 0x0d;
        a[0x51] = 0x51;
        a[0x40] = 0xe0;
        a[0x59] = 0x48;
        a[0x39] = 0x79;
        a[0x7b] = 0xda;
        a[0x69] = 0x05;
        a[0x09] = 0xf2;
        a[0x0c] = 0xc3;
        a[0x3c] = 0xc7;
        a[0x27] = 0x7e;
        a[0x67] = 0xf8;
        a[0x61] = 0x13;
        a[0x7f] = 0x3d;
        a[0x56] = 0x7e;
        a[0x78] = 0x81;
        a[0x22] = 0x00;
        a[0x74] = 0x84;
        a[0x36] = 0xb7;
        a[0x3f] = 0x51;
        a[0x49] = 0x0b;
        a[0x4f] = 0x2c;
        a[0x6e] = 0xd8;
        a[0x23] = 0x67;
        a[0x66] = 0x96;
        a[0x60] = 0x59;
        a[0x0a] = 0xda;
        a[0x11] = 0x5e;
        a[0x5a] = 0xea;
        a[0x3e] = 0xaa;
        a[0x30] = 0x21;
        a[0x05] = 0xeb;
        a[0x76] = 0x18;
        a[0x24] = 0x5d;
        a[0x6d] = 0x3a;
        a[0x0d] = 0xce;
        a[0x21] = 0x3d;
        a[0x46] = 0x46;
        a[0x0e] = 0x5c;
    }

    public bool IsSignatureValid
    {
        get {
            byte[] pk = { 142, 214, 28, 87, 176, 223, 44, 141, 217, 11, 222, 141, 38, 113, 38, 184 };
            for (int i = 1; i < pk.Length; i++) {
                if (pk[i] != signature[i])
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Applies the DecryptSignature transform to any block, using a caller-supplied mask a that
    /// must be at least b.Length long.
    /// </summary>
    public static byte[] ApplyMask(byte[] b, byte[] a)
    {
        byte[] fd = new byte[128];
        FillKeyTable(fd);
        byte[] tst = new byte[128];
        tst[127] = tst[125] = 1;
        byte[] tst_fd = CipherHelper.c(b, fd, tst);
        for (int i = 0; i < b.Length; i++)
            tst_fd[i] = (byte)(tst_fd[i] ^ a[i]);
        return tst_fd;
    }
}
