// Stand-in for the AutoUpdate bootstrap that a repository serves as
// /apps/AutoUpdate/__meta/bootstrap. AutoUpdate itself is another program: this one creates its
// install folder, saves what the embedded repository offers and records the args it was handed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AutoUpdate
{
    public static class Bootstrap
    {
        public static bool Install(Dictionary<string, object> args)
        {
            object value;
            string folder = args.TryGetValue("installpath", out value) ? (string)value : Path.Combine(Path.GetTempPath(), "AutoUpdate");
            Directory.CreateDirectory(folder);

            if (args.TryGetValue("repository_command", out value))
            {
                var command = (Func<int, string, byte[]>)value;
                command(1, folder); // SaveAutoUpdateFiles
                command(2, folder); // DownloadContent
            }

            File.WriteAllLines(Path.Combine(folder, "args.txt"), args.Select(arg => arg.Key + "=" + arg.Value));

            if (args.TryGetValue("exec_callback", out value))
                ((Action)value)();

            return true;
        }
    }
}
