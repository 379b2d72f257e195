using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace CommunicationsClients.Repository
{
    /// <summary>
    /// Connects to a repository server at host or host:port, or to the embedded repository when
    /// the address is an existing file. Each fetched entry is a .NET assembly whose
    /// public static bool Install(Dictionary&lt;string, object&gt;) is run.
    /// </summary>
    internal class SimpleRepositoryConnection : IRepository
    {
        /// <summary>
        /// The port used when the address names none.
        /// </summary>
        internal const int DefaultPort = 8085;

        private readonly string address;
        private readonly bool embedded;

        internal SimpleRepositoryConnection(string address)
        {
            this.address = address;
            embedded = File.Exists(address);
        }

        public bool IsOnline
        {
            get
            {
                try
                {
                    if (embedded)
                        return OfflineRepository.FileCount > 0;

                    using (Connect())
                        return true;
                }
                catch (Exception e)
                {
                    Logger.Warning("Repository " + address + " is not reachable: " + e.Message);
                    return false;
                }
            }
        }

        public bool InstallModule(string moduleName)
        {
            string entry = $"/modules/{moduleName}";
            return Install(entry, () => embedded ? OfflineRepository.ReadModule(moduleName) : Fetch(entry), new Dictionary<string, object>());
        }

        public bool InstallApplication(string applicationName, Dictionary<string, object> args)
        {
            // The embedded repository hands AutoUpdate its command, so that AutoUpdate can save its
            // own files and the repository from repository.content.
            if (embedded)
                args["repository_command"] = new Func<int, string, byte[]>(OfflineRepository.ExecuteRepositoryCommand);

            string entry = $"/apps/{applicationName}/__meta/bootstrap";
            return Install(entry, () => embedded ? OfflineRepository.ReadBootstrap(applicationName) : Fetch(entry), args);
        }

        /// <summary>
        /// Loads the entry's assembly and runs its Install. Any failure is logged and gives false.
        /// </summary>
        private static bool Install(string entry, Func<byte[]> read, Dictionary<string, object> args)
        {
            try
            {
                var install = Assembly.Load(read()).GetTypes()
                    .Select(type => type.GetMethod("Install", new[] { typeof(Dictionary<string, object>) }))
                    .FirstOrDefault(method => method != null);
                if (install == null)
                    throw new MissingMethodException("No Install in " + entry);

                return (bool)install.Invoke(null, new object[] { args });
            }
            catch (Exception e)
            {
                Logger.Warning("Failed to install " + entry + ": " + (e.InnerException ?? e).Message);
                return false;
            }
        }

        private TcpClient Connect()
        {
            string host = address;
            int port = DefaultPort;
            int colon = address.LastIndexOf(':');
            if (colon != -1)
            {
                host = address.Substring(0, colon);
                port = int.Parse(address.Substring(colon + 1));
            }

            IPAddress ip;
            if (!NetUtility.TryParse(host, out ip))
                throw new Exception("No address found for " + host);

            var client = new TcpClient(ip.AddressFamily);
            client.Connect(ip, port);
            return client;
        }

        /// <summary>
        /// Sends the compressed entry path, then reads the gzip answer: the entry's length as a
        /// big-endian Int32 and its bytes.
        /// </summary>
        private byte[] Fetch(string entry)
        {
            using (var client = Connect())
            using (var stream = client.GetStream())
            {
                byte[] request = entry.Compress();
                stream.Write(request, 0, request.Length);
                client.Client.Shutdown(SocketShutdown.Send);

                using (var answer = new GZipStream(stream, CompressionMode.Decompress))
                    return answer.ReadBytes(answer.ReadInt32());
            }
        }
    }
}
