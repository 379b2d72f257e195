// Stand-in for the repository server, run with mono:
//   RepositoryServer.exe <folder> <port>       serves the files under folder on 127.0.0.1:port
//   RepositoryServer.exe pack <folder> <file>  writes folder as a repository.content
// A request is an entry path such as /modules/system.requirements, gzip-compressed, ended by the
// client shutting down its sending side. The answer is a gzip stream holding the entry's length
// as a big-endian Int32, then its bytes; a missing entry answers length 0.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RepositoryServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args[0] == "pack")
            {
                Pack(args[1], args[2]);
                return;
            }

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
            listener.Start();
            Console.WriteLine("Serving " + args[0] + " on 127.0.0.1:" + args[1]);

            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    string entry;
                    using (var request = new StreamReader(new GZipStream(stream, CompressionMode.Decompress, true)))
                        entry = request.ReadToEnd();

                    string file = Path.Combine(args[0], entry.TrimStart('/'));
                    byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                    Console.WriteLine(entry + ": " + body.Length + " bytes");

                    using (var answer = new BinaryWriter(new GZipStream(stream, CompressionMode.Compress, true)))
                    {
                        answer.Write(IPAddress.HostToNetworkOrder(body.Length));
                        answer.Write(body);
                    }
                }
            }
        }

        /// <summary>
        /// Writes an Int32 header length, an Int32 entry count, the gzip header of (name, size)
        /// pairs and then each entry's gzip-compressed body.
        /// </summary>
        static void Pack(string folder, string file)
        {
            string root = Path.GetFullPath(folder).TrimEnd('/', '\\');
            string[] files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
            byte[][] bodies = files.Select(path => Compress(File.ReadAllBytes(path))).ToArray();

            var header = new MemoryStream();
            using (var writer = new BinaryWriter(new GZipStream(header, CompressionMode.Compress, true)))
            {
                for (int i = 0; i < files.Length; i++)
                {
                    byte[] name = Encoding.UTF8.GetBytes(files[i].Substring(root.Length).Replace('\\', '/'));
                    writer.Write(name.Length);
                    writer.Write(name);
                    writer.Write(bodies[i].Length);
                }
            }

            using (var writer = new BinaryWriter(File.Create(file)))
            {
                writer.Write((int)header.Length);
                writer.Write(files.Length);
                writer.Write(header.ToArray());
                foreach (byte[] body in bodies)
                    writer.Write(body);
            }
        }

        static byte[] Compress(byte[] data)
        {
            var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionMode.Compress))
                gzip.Write(data, 0, data.Length);
            return output.ToArray();
        }
    }
}
