/*
 * Helpers for a binary settings format: writing whole byte arrays, reading an exact number of
 * bytes, and encoding a Brush. A Brush is stored as a 4-byte length prefix followed by
 * GZip-compressed XAML. Serialize and DeserializeBrush form a pair, and the reader advances a
 * shared offset past each record so callers can read successive fields from one buffer.
 */
namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using System.Windows.Markup;
    using System.Windows.Media;

    internal static class SerializerExtensions
    {
        public static void Write(this FileStream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// XmlSerializer supports only primitive types so we need to come up with our own serialization of Brush values
        /// </summary>
        public static byte[] Serialize(this Brush brush)
        {
            if (brush == null)
            {
                // Four zero bytes read back as length 0, which DeserializeBrush turns into null.
                return new byte[4];
            }

            var xaml = Encoding.UTF8.GetBytes(XamlWriter.Save(brush));
            using (MemoryStream stream = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed.
                // Disposing it writes the final compressed block, which is why ToArray comes after
                // this using.
                using (var compressed = new GZipStream(stream, CompressionMode.Compress, true))
                {
                    compressed.Write(xaml, 0, xaml.Length);
                    compressed.Flush();
                }

                var compressedValue = stream.ToArray();
                // The prefix uses BitConverter, so it has the machine's byte order.
                return BitConverter.GetBytes(compressedValue.Length).Concat(compressedValue).ToArray();
            }
        }

        public static Brush DeserializeBrush(byte[] data, ref int offset)
        {
            var dataLength = BitConverter.ToInt32(data, offset);
            offset += 4;

            if (dataLength == 0)
            {
                return null;
            }

            using (MemoryStream stream = new MemoryStream(data, offset, dataLength, false))
            {
                // The offset moves past the record before decompressing, so the caller's position
                // is right even though decoding happens later.
                offset += dataLength;

                using (var decompressing = new GZipStream(stream, CompressionMode.Decompress))
                {
                    return (Brush)XamlReader.Load(decompressing);
                }
            }
        }

        public static byte[] ReadBytes(this FileStream stream, int length)
        {
            byte[] data = new byte[length];
            // One Read may return fewer bytes than asked for. Any short read throws here and is
            // not retried.
            int size = stream.Read(data, 0, length);
            if (size != length)
            {
                throw new Exception("Failed to read file stream");
            }

            return data;
        }
    }
}
