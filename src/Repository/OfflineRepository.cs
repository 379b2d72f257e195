/*
 * Serves files packed into one repository.content file beside the executing assembly. The static
 * constructor reads the gzip-compressed index once and records each entry's name, stored size and
 * absolute offset. Every read then reopens the file, seeks to that offset and passes the stored
 * bytes to Decompress. Lookups map module, bootstrap and redist names onto path-like entry names,
 * and ExecuteRepositoryCommand sends an integer command to a redist lookup, an extraction of the
 * AutoUpdate app or a copy of the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;


namespace CommunicationsClients.Repository
{
    internal class OfflineRepository
    {
        internal enum RepositoryOperations
        {
            DownloadRedist,
            SaveAutoUpdateFiles,
            DownloadContent,
        }

        /// <summary>
        /// One index entry: Size is the byte count stored in the repository and Offset its absolute
        /// position from the start of the file.
        /// </summary>
        internal struct FILE
        {
            public string Name;
            public int Size;
            public int Offset;
        }

        static List<FILE> files = null;

        /// <summary>
        /// Layout read here: an Int32 index size, an Int32 entry count, the gzip index, then entry
        /// data back to back in index order. Any exception here, such as a missing file, surfaces
        /// as a TypeInitializationException on first use of the class.
        /// </summary>
        static OfflineRepository()
        {
            files = new List<FILE>();

            using (BinaryReader reader = new BinaryReader(LoadStream()))
            {
                int compressedSize = reader.ReadInt32();
                int fileCount = reader.ReadInt32();

                byte[] compressedContents = reader.ReadBytes(compressedSize);

                // Data starts after the two 4-byte header fields and the index, so a 100-byte
                // index with entry sizes 10 and 20 gives offsets 108 and 118.
                int offset = compressedSize + 8;

                using (MemoryStream memoryStream = new MemoryStream(compressedContents))
                {
                    using (GZipStream gZip = new GZipStream(memoryStream, CompressionMode.Decompress))
                    {
                        using (BinaryReader gReader = new BinaryReader(gZip))
                        {
                            for (int i = 0; i < fileCount; i++)
                            {
                                string name = gReader.ReadStr();
                                int size = gReader.ReadInt32();

                                files.Add(new FILE { Name = name, Size = size, Offset = offset });
                                offset += size;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each call opens a new read stream on the file beside the executing assembly, and the
        /// caller disposes it.
        /// </summary>
        static Stream LoadStream()
        {
            string repositoryFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "repository.content");
            return File.OpenRead(repositoryFile);
        }

        internal static int FileCount => files.Count;

        /// <summary>
        /// Copies the raw repository file unchanged, creating the target directory first and
        /// overwriting any existing file.
        /// </summary>
        internal static void SaveToFile(string path)
        {
            string dir = Path.GetDirectoryName(path);

            Directory.CreateDirectory(dir);

            using (var outStream = File.Open(path, FileMode.Create))
            using (var inStream = LoadStream())
            {
                inStream.CopyTo(outStream);
            }
        }

        /// <summary>
        /// Offset and Size come from the index, so the bytes read are still in stored form until
        /// Decompress runs.
        /// </summary>
        internal static byte[] ReadFile(FILE file)
        {
            using (var stream = LoadStream())
            {
                stream.Seek(file.Offset, SeekOrigin.Begin);

                byte[] content = new byte[file.Size];
                stream.Read(content, 0, content.Length);
                return content.Decompress();
            }
        }

        internal static byte[] ReadModule(string module)
        {
            string entry = $"/modules/{module}";

            // Names match case-insensitively; with no match the default FILE has offset and size
            // zero, so ReadFile reads no bytes.
            var file = files.FirstOrDefault(x => x.Name.Equals(entry, StringComparison.InvariantCultureIgnoreCase));

            return ReadFile(file);
        }

        internal static byte[] ReadBootstrap(string application)
        {
            string entry = $"/apps/{application}/__meta/bootstrap";

            var file = files.FirstOrDefault(x => x.Name.Equals(entry, StringComparison.InvariantCultureIgnoreCase));

            return ReadFile(file);
        }

        internal static byte[] ReadRedist(string redist)
        {
            string entry = $"/redist/{redist}";

            var file = files.FirstOrDefault(x => x.Name.Equals(entry, StringComparison.InvariantCultureIgnoreCase));

            return ReadFile(file);
        }

        /// <summary>
        /// The command is cast directly to RepositoryOperations: 0 returns redist bytes, 1 and 2
        /// write into the argument folder and return null, and any other value throws
        /// NotImplementedException.
        /// </summary>
        internal static byte[] ExecuteRepositoryCommand(int command, string argument)
        {
            var operation = (RepositoryOperations)command;

            if (operation == RepositoryOperations.DownloadRedist)
                return ReadRedist(argument);

            if (operation == RepositoryOperations.SaveAutoUpdateFiles)
            {
                string autoappfolder = "/apps/AutoUpdate/";

                foreach (var file in files)
                {
                    // Metadata entries are skipped; this Contains check is case-sensitive, while
                    // the prefix test below ignores case.
                    if (file.Name.Contains("__meta")) continue;

                    if (file.Name.StartsWith(autoappfolder, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Relative path under the folder in argument. For example, /apps/AutoUpdate/bin/a.dll
                        // becomes argument\bin\a.dll. Existing files are overwritten.
                        string outfilename = file.Name.Substring(autoappfolder.Length).Replace("/", "\\");

                        outfilename = Path.Combine(argument, outfilename);
                        Directory.CreateDirectory(Path.GetDirectoryName(outfilename));
                        File.WriteAllBytes(outfilename, ReadFile(file));
                    }
                }

                return null;
            }

            if (operation == RepositoryOperations.DownloadContent)
            {
                // Copies the whole repository file rather than single entries.
                SaveToFile(Path.Combine(argument, "repository.content"));
                return null;
            }

            throw new NotImplementedException();
        }
    }
}
