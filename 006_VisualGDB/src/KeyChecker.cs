/*
 * Recovers a 128-byte block and checks it against fixed byte patterns. The constructor builds a
 * 128-byte mask from an MD5 chain seeded by the extra bytes, the bytes of ModulusHolder.a and p.
 * It transforms fd with CipherHelper.c using the FillKeyTable table and a fixed second table, then
 * XORs the result with the mask into Output. Checksum and both properties only read Output, so
 * they reflect that one constructor pass.
 */
using System;
using System.Collections.Generic;
using System.Text;

class KeyChecker
{
    public byte[] Output;
    byte[] mask;
    public readonly uint Checksum;

    public KeyChecker(byte[] fd, int p, byte[] extra)
    {
        byte t = 8;
        // Each 16-byte block of mask is an MD5 digest: block 0 hashes tk2, and block i hashes all
        // of mask before it (i=1 hashes mask[0..16) into mask[16..32)), so eight rounds fill all
        // 128 bytes.
        mask = new byte[128];
        // Padding to 24 bytes leaves room for p to be written at offset Length-8 without
        // overlapping the first 16 bytes.
        if (extra.Length < 24)
            Array.Resize(ref extra, 24);
        byte[] tk2 = (byte[])extra.Clone();
        byte[] pkb = ModulusHolder.a.ToByteArray();
        for (int i = 0; i < pkb.Length; i++)
            tk2[i] ^= pkb[i];
        BitConverter.GetBytes(p).CopyTo(tk2, tk2.Length - 8);
        // Only the first Length-4 bytes are hashed, so the 4 bytes after p never reach the mask.
        RegistrationKey.ComputeMd5Into(tk2, tk2.Length - 4, mask, 0);
        for (int i = 1; i < t; i++)
            RegistrationKey.ComputeMd5Into(mask, i * 16, mask, i * 16);

        byte[] fdp = new byte[128];
        RegistrationKey.FillKeyTable(fdp);
        byte[] tp = new byte[128];
        tp[127] = tp[125] = 1;
        Output = CipherHelper.c(fd, fdp, tp);
        for (int i = 0; i < Output.Length; i++)
            Output[i] ^= mask[i];

        // Reads the 4 bytes at Output.Length-8 in machine byte order; for a 128-byte Output these
        // are bytes 120..123.
        Checksum = BitConverter.ToUInt32(Output, Output.Length - 8);
    }

    public bool IsTampered
    {
        get
        {
            byte[] pk = { 158, 125, 108, 67, 253, 178, 42, 163, 231, 235, 160, 241, 89, 245, 139, 220 };
            for (int i = 1; i < pk.Length; i++)
            {
                if (pk[i] != Output[i])
                    return true;
            }
            return false;
        }
    }

    public bool IsHeaderValid
    {
        get
        {
            // Its first eight values match the last eight of the IsTampered pattern, so both
            // checks expect the same bytes at Output[8..15].
            byte[] pk = { 231, 235, 160, 241, 89, 245, 139, 220, 248, 208, 44, 140, 145, 203, 62, 229 };
            for (int i = 0; i < pk.Length; i++)
            {
                if (pk[i] != Output[i + 8])
                    return false;
            }
            return true;
        }
    }
}
