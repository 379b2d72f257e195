/*
 * Runs the repository server program as a child process on a free loopback port, once for the test
 * class, and checks SimpleRepositoryConnection against it and against a repository.content packed
 * by the same program. Results are read back from the files that the served AutoUpdate bootstrap
 * writes. OneByteGZipStream checks that ReadInt32 and ReadString keep reading until they have
 * every byte they asked for.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using CommunicationsClients.Repository;
using Xunit;

namespace CommunicationsClients.Tests
{
    /// <summary>
    /// The repository server stand-in, serving stubs/bin/repository on a free loopback port.
    /// </summary>
    public class RepositoryServerFixture : IDisposable
    {
        /// <summary>
        /// Five folders up from the test binaries, holding RepositoryServer.exe, AutoUpdate.dll and
        /// the repository folder.
        /// </summary>
        internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/bin"));
        internal static readonly string Repository = Path.Combine(Stubs, "repository");
        internal readonly string Address;
        private readonly Process server;

        public RepositoryServerFixture()
        {
            int port = FreePort();
            server = Start(Repository, port.ToString());
            // Main prints this line only after the listener has started, so reading it waits until
            // connections can be accepted.
            Assert.StartsWith("Serving", server.StandardOutput.ReadLine());
            Address = "127.0.0.1:" + port;
        }

        public void Dispose()
        {
            // The server's accept loop never ends, so the process has to be killed.
            server.Kill();
        }

        internal static Process Start(params string[] args)
        {
            // Each argument is quoted so that a path with spaces stays one argument.
            var start = new ProcessStartInfo(Path.Combine(Stubs, "RepositoryServer.exe"), "\"" + string.Join("\" \"", args) + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            return Process.Start(start);
        }

        internal static int FreePort()
        {
            // Port 0 lets the system choose an unused port, which is freed again for the server to
            // bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// A gzip stream that hands out one byte a call, as one over a network may hand out fewer
    /// bytes than asked for.
    /// </summary>
    internal class OneByteGZipStream : GZipStream
    {
        internal OneByteGZipStream(byte[] compressed) : base(new MemoryStream(compressed), CompressionMode.Decompress) { }

        public override int Read(byte[] array, int offset, int count)
        {
            // Capping count at 1 makes every caller loop to get more than one byte.
            return base.Read(array, offset, Math.Min(count, 1));
        }
    }

    public class RepositoryConnectionTests : IClassFixture<RepositoryServerFixture>
    {
        private readonly RepositoryServerFixture server;

        public RepositoryConnectionTests(RepositoryServerFixture server)
        {
            this.server = server;
        }

        private static string NewFolder()
        {
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        }

        [Fact]
        public void InstallsFromTheRepositoryServer()
        {
            var client = new SimpleRepositoryConnection(server.Address);
            Assert.True(client.IsOnline);
            // The module returns true only on a 64-bit operating system, so this assertion depends
            // on the machine.
            Assert.True(client.InstallModule("system.requirements"));

            string folder = NewFolder();
            bool called = false;
            var args = new Dictionary<string, object>();
            // The bootstrap calls this after writing args.txt.
            args["exec_callback"] = new Action(() => called = true);
            args["installpath"] = folder;
            args["install_features"] = "A,B";
            Assert.True(client.InstallApplication("AutoUpdate", args));

            Assert.True(called);
            string[] received = File.ReadAllLines(Path.Combine(folder, "args.txt"));
            Assert.Contains("install_features=A,B", received);
            Assert.Contains("installpath=" + folder, received);
            // repository_command is added only for the embedded repository, so over the network
            // the bootstrap receives just the caller's args.
            Assert.DoesNotContain(received, line => line.StartsWith("repository_command"));
        }

        [Fact]
        public void InstallsFromTheEmbeddedRepositoryContent()
        {
            // The server program's pack mode writes the repository folder as repository.content
            // next to the assembly under test.
            string content = Path.Combine(Path.GetDirectoryName(typeof(SimpleRepositoryConnection).Assembly.Location), "repository.content");
            RepositoryServerFixture.Start("pack", RepositoryServerFixture.Repository, content).WaitForExit();

            // The address is an existing file, so the connection reads the embedded repository and
            // hands the bootstrap repository_command.
            var client = new SimpleRepositoryConnection(content);
            Assert.True(client.IsOnline);
            Assert.True(client.InstallModule("system.requirements"));

            string folder = NewFolder();
            var args = new Dictionary<string, object>();
            args["installpath"] = folder;
            Assert.True(client.InstallApplication("AutoUpdate", args));

            // The bootstrap's two repository commands must have copied AutoUpdate.dll and the
            // content file into the install folder unchanged.
            Assert.Equal(File.ReadAllBytes(Path.Combine(RepositoryServerFixture.Stubs, "AutoUpdate.dll")), File.ReadAllBytes(Path.Combine(folder, "AutoUpdate.dll")));
            Assert.Equal(File.ReadAllBytes(content), File.ReadAllBytes(Path.Combine(folder, "repository.content")));
        }

        [Fact]
        public void LengthAndStringAreReadWholeFromShortGzipReads()
        {
            using (var stream = new OneByteGZipStream("\0\0\u0001\0hello".Compress()))
            {
                // The first four bytes 00 00 01 00 read big-endian give 1 × 256 = 256, even though
                // each Read returns one byte.
                Assert.Equal(256, stream.ReadInt32());
                Assert.Equal("hello", stream.ReadString(5));
            }
        }

        [Fact]
        public void OfflineRepositoryAndMissingModuleGiveFalse()
        {
            // Nothing listens on a freshly freed port, so Connect fails and IsOnline logs a
            // warning and returns false.
            Assert.False(new SimpleRepositoryConnection("127.0.0.1:" + RepositoryServerFixture.FreePort()).IsOnline);
            // The server answers length 0 for an entry it lacks, so loading the empty assembly
            // throws and Install returns false.
            Assert.False(new SimpleRepositoryConnection(server.Address).InstallModule("missing"));
        }
    }
}
