using System;
using System.CodeDom;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Threading;

namespace CommunicationsClients
{
    /// <summary>
    /// Extension helpers for dispatching, gzip compression and reading length-prefixed data.
    /// </summary>
    static class Extensions
    {
        /// <summary>
        /// Guaranteed asynchronous invocation of given callback. It should be safe to call from anywhere..
        /// </summary>
        /// <param name="dispatcher">The dispatcher to use for invocation</param>
        /// <param name="callback">The callback to invoke</param>
        internal static void SafeBeginInvoke(this Dispatcher dispatcher, Delegate callback)
        {
            // Queued rather than invoked, so the callback never runs inline on the caller's
            // thread. Exceptions are logged, not rethrown onto the dispatcher.
            dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    callback.DynamicInvoke();
                }
                catch (Exception e)
                {
                    Logger.Warning("WARNING: " + e.Message + "\n" + e.ToString());
                }
            }));
        }

        /// <summary>
        /// Compresses given string into a byte[] stream (utf8)
        /// </summary>
        /// <param name="input">The string to compress</param>
        /// <returns>Compressed value</returns>
        internal static byte[] Compress(this string input)
        {
            using (var output = new MemoryStream())
            {
                using (GZipStream stream = new GZipStream(output, CompressionMode.Compress))
                {
                    byte[] data = ASCIIEncoding.UTF8.GetBytes(input);
                    stream.Write(data, 0, data.Length);
                    // The GZipStream must be closed before ToArray, so the gzip footer is flushed
                    // into output.
                    stream.Close();

                    return output.ToArray();
                }
            }
        }

        /// <summary>
        /// Decompresses data using GZipStream
        /// </summary>
        /// <param name="content">A compressed stream</param>
        /// <returns>Decompressed content</returns>
        internal static byte[] Decompress(this byte[] content)
        {
            using (var compressed = new MemoryStream(content))
            {
                using (var stream = new GZipStream(compressed, CompressionMode.Decompress))
                {
                    using (var output = new MemoryStream())
                    {
                        byte[] buffer = new byte[8192];
                        while (true)
                        {
                            // Reads until Read returns 0. This loop ends the output at the end of
                            // the compressed stream, never at a short read.
                            int read = stream.Read(buffer, 0, buffer.Length);
                            if (read == 0)
                                break;

                            output.Write(buffer, 0, read);
                        }
                        return output.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Reads a GZipStream formatted Int32 (32 bit signed integer)
        /// </summary>
        /// <param name="stream">The stream to read from</param>
        /// <returns></returns>
        internal static Int32 ReadInt32(this GZipStream stream)
        {
            byte[] buffer = stream.ReadBytes(4);
            Int32 value = BitConverter.ToInt32(buffer, 0);
            // The value is stored big-endian. For example, the bytes 00 00 01 00 give 256 on a
            // little-endian host.
            return System.Net.IPAddress.NetworkToHostOrder(value);
        }

        internal static byte[] ReadBytes(this GZipStream stream, int size)
        {
            byte[] data = new byte[size];
            // Read may return fewer bytes than asked for, so it is called until size bytes arrived
            // or the stream ends.
            int read = 0, count;
            while (read < size && (count = stream.Read(data, read, size - read)) > 0)
                read += count;
            return data;
        }

        internal static string ReadString(this GZipStream stream, int size)
        {
            return System.Text.Encoding.UTF8.GetString(ReadBytes(stream, size));
        }

        internal static void CopyTo(this Stream source, Stream target)
        {
            byte[] buffer = new byte[8192];
            while (true)
            {
                int read = source.Read(buffer, 0, buffer.Length);
                if (read == 0)
                    return;

                target.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Reads 32 bit LONG value from current stream position, and then reads that amount of bytes back to materialize a string
        /// </summary>
        /// <param name="input">The input stream to read length prefixed string from</param>
        /// <returns>The content of the stream</returns>
        internal static string ReadStr(this System.IO.BinaryReader reader)
        {
            // The format is a 4-byte length followed by that many UTF-8 bytes. For example, 3
            // followed by "abc" reads back as "abc".
            int length = reader.ReadInt32();
            var data = reader.ReadBytes(length);
            return System.Text.Encoding.UTF8.GetString(data);
        }
    }
}
