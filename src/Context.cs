using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CommunicationsClients
{
    /// <summary>
    /// Holds the parsed command-line options and the repository and install path found on this
    /// machine. Command-line values override what the registry or config file supplied, because
    /// they are parsed afterwards.
    /// </summary>
    class Context
    {
        internal Context(params string[] args)
        {
            // Both resolvers run before the early return, so a launch with no arguments still
            // picks up a known repository and install path.
            ResolveKnownServer();
            ResolveKnownInstallPath();

            if (args == null || args.Length == 0)
                return;

            // parse the command line
            string cmdLine = Environment.CommandLine;
            // Arguments are split from Environment.CommandLine rather than from args, so a quoted
            // value with spaces stays one token and keeps its quotes. For example,
            // /installpath="C:\My Dir" becomes the single token /installpath="C:\My Dir".
            List<string> values = new List<string>();
            string current = string.Empty;
            bool quoted = false;

            foreach (char c in cmdLine)
            {
                // The quote character itself is still appended to the token. ImplementOption
                // strips it from the value later.
                if (c == '"')
                    quoted = !quoted;

                if (c == ' ' && !quoted)
                {
                    // Runs of spaces produce empty tokens, and those are skipped here.
                    if (!string.IsNullOrEmpty(current))
                        values.Add(current);

                    current = string.Empty;
                }
                else
                    current += c.ToString();
            }
            

            // The last token has no trailing space to flush it, so it is added here.
            if (!string.IsNullOrEmpty(current))
              values.Add(current);

			// The first token is the executable path, so it is dropped. The list is never empty at
			// this point, because args being non-empty means the command line has a program token.
			values.RemoveAt(0);             // first value is what ever started the process..

            Logger.Info("CommunicationsClients started with args: " + string.Join(", ", values.ToArray()));
            
            foreach (var value in values)
            {
                // Only the first '=' splits the token, so a value may itself contain '='. A token
                // with no '=' is passed on as a flag with an empty value.
                int pos = value.IndexOf("=");
                if (pos == -1)
                    ImplementOption(value, string.Empty);
                else
                   ImplementOption(value.Substring(0, pos), value.Substring(pos+1));
            }
        }

        #region Public Properties

        /// <summary>
        /// The desired install language. When empty the local language is selected
        /// </summary>
        internal int LCID { get; set; }

        /// <summary>
        /// The repository the installer should use to connect. When specified alonside the "Quiet" option, the installation will start without further user interaction
        /// </summary>
        internal string Repository { get; set; }

        /// <summary>
        /// Sets the installation path. When empty, the default location is used.
        /// </summary>
        internal string InstallPath { get; private set; }

        /// <summary>
        /// Enables the quiet mode. The quiet mode attempts to start the installation silently with as little user actions as possible
        /// </summary>
        internal bool Quiet { get; private set; }

        /// <summary>
        /// When enabled, Communications Clients, will automatically start the requested selection of features without further user interaction
        /// </summary>
        internal bool AutoStart { get; private set; }

        /// <summary>
        /// Enabled log file
        /// </summary>
        internal bool LogEnabled { get; private set; }

        /// <summary>
        /// Path to log file
        /// </summary>
        internal string LogPath { get; private set; }

        /// <summary>
        /// A comma-delimited list of features to install
        /// </summary>
        internal string InstallFeatures { get; private set; }

        /// <summary>
        /// A comma-delimited list of features to remove
        /// </summary>
        internal string RemoveFeatures { get; private set; }
        
        /// <summary>
        /// A comma-delimited list of features to set
        /// </summary>
        internal string SetFeatures { get; private set; }

        /// <summary>
        /// Repairs the installation relative to the packages installed
        /// </summary>
        internal string RepairFeatures { get; private set; }
        
        /// <summary>
        /// Whether to do a silent migratio
        /// </summary>
        internal bool Migrate { get; private set; }

        /// <summary>
        /// Will display information on all commands available
        /// </summary>
        internal bool ShowHelp { get; private set; }

        /// <summary>
        /// Runtime flag which indicates whether the installation repository content is embedded
        /// </summary>
        internal bool EmbeddedRepository { get; set; }

        /// <summary>
        /// Runtime value representing the local repository path
        /// </summary>
        internal string LocalRepositoryPath { get; set; }

        #endregion

        #region Private API

        /// <summary>
        /// Maps one key to a property. Keys match only with a leading '/' or '-',
        /// case-insensitively. When a key repeats, the later value wins.
        /// </summary>
        private void ImplementOption(string key, string value)
        {
            // removed quotes
            if (value.EndsWith("\""))
                value = value.Substring(0, value.Length-1);

            // Each quote is stripped only if present, so a value quoted on one side only still
            // loses that quote.
            if (value.StartsWith("\""))
                value = value.Substring(1);

            // features to install
            if (IsKey(key, "install") || IsKey(key, "i") || IsKey(key, "feature") || IsKey(key, "package"))
                InstallFeatures = value;

            // features to uninstall
            else if (IsKey(key, "uninstall") || IsKey(key, "u") || IsKey(key, "x"))
                RemoveFeatures = value;

            // whether to set (add/remove) features
            else if (IsKey(key, "set"))
                SetFeatures = value;

            // whether to repair
            else if (IsKey(key, "repair"))
                RepairFeatures = string.IsNullOrEmpty(value) ? "ALL" : value;

            // whether to migrate
            else if (IsKey(key, "migrate"))
                Migrate = true;

            // whether to run in quiet mode
            else if (IsKey(key, "q") || IsKey(key, "quiet"))
                Quiet = true;

            // whether to auto-start
            else if (IsKey(key, "autostart"))
                AutoStart = true;

            // when specified, this is the repository to connect to
            else if (IsKey(key, "repository"))
                this.Repository = value;

            // when specified, advise AutoUpdate of where to install the software
            else if (IsKey(key, "installpath"))
                InstallPath = value;

            // when specified, the LCID value (date, time, language)
            else if (IsKey(key, "lcid"))
            {
                // Text that does not parse leaves 0. Zero means no language was chosen: the UI
                // then falls back to the current culture, and the lcid argument is not forwarded.
                int tmp = 0;
                int.TryParse(value, out tmp);
                LCID = tmp;
            }
            
            // whether to display help
            else if (IsKey(key, "?") || IsKey(key, "h") || IsKey(key, "help"))
                ShowHelp = true;

            // when specified, we should log
            else if (IsKey(key, "l"))
            {
                // An empty value still enables logging. Logger.Enable then writes install.log in
                // the working directory.
                LogEnabled = true;
                LogPath = value;
            }
            else
                Logger.Info("Ignoring unknown command line argument: " + key);
        }

        // verifies that the command line key matches given rules
        private bool IsKey(string key, string checkFor)
        {
           // A bare key without a prefix never matches, so it ends up in the unknown-argument
           // branch.
           if (key.Equals("/" + checkFor, StringComparison.InvariantCultureIgnoreCase))
                return true;
            
            if (key.Equals("-" + checkFor, StringComparison.InvariantCultureIgnoreCase))
                return true;

            return false;
        }

        #region Known Repository

        /// <summary>
        /// Repository lookup order is: the AutoUpdate registry value, then the LoginServer= line in
        /// ProgramData\CommunicationsClients\config.ini, then empty.
        /// </summary>
        private void ResolveKnownServer()
        {
            //default Repository to empty in case the service isn't installed
            this.Repository = string.Empty;

            // Failures only log a warning. A missing key or file leaves Repository empty and does
            // not stop startup.
            try
            {
                // check if its installed, and if so: use its repository
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(AppStrings.AU_REG_PATH))
                {
                    if (key != null)
                    {
                        string val = key.GetValue("repository") as string;
                        if (!string.IsNullOrEmpty(val))
                        {
                            this.Repository = val;
                            return;
                        }
                    }
                }

                // if not, see if its passed in the local configuration file
                string path = Environment.GetEnvironmentVariable("ProgramData");
                path = Path.Combine(path, "CommunicationsClients");
                path = Path.Combine(path, "config.ini");

                // This inner catch handles a missing or unreadable config.ini on its own.
                try
                {
                    var strings = File.ReadAllLines(path);
                    string matching = "LoginServer=";

                    foreach (var line in strings)
                    {
                        // The match is case-sensitive and must start the line. Only the first
                        // matching line is used.
                        if (line.StartsWith(matching))
                        {
                            this.Repository = line.Substring(matching.Length);
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Warning("Unable to load known server address: " + e.Message);
                }
            }
            catch (Exception e)
            {
                Logger.Warning("Unable to load known server address: " + e.Message);
            }
        }

        /// <summary>
        /// Install path comes first from the AutoUpdate registry key. Otherwise it comes from the
        /// Windows Installer product whose DisplayName is exactly "CommunicationsClients". Unlike
        /// ResolveKnownServer, exceptions here are not caught, so they reach the caller.
        /// </summary>
        private void ResolveKnownInstallPath()
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(AppStrings.AU_REG_PATH))
            {
                if (key != null)
                {
                    string val = key.GetValue("InstallPath") as string;
                    if (!string.IsNullOrEmpty(val))
                    {
                        InstallPath = val;
                        return;
                    }
                }
            }

            using (var userDataKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData", 
                Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree))
            {
                // check if its installed, and if so: use its install location
                if (userDataKey == null)
                {
                    InstallPath = string.Empty;
                    return;
                }

                string[] subKeyFolders = userDataKey.GetSubKeyNames();
                // Each subkey under UserData is scanned for a Products subkey. Subkeys without one
                // are skipped.
                foreach (var folder in subKeyFolders){
                    using (var productsKey = userDataKey.OpenSubKey(folder + "\\Products"))
                    {
                        if (productsKey == null)
                            continue;
                    
                        var subKeys = productsKey.GetSubKeyNames();
                        foreach (var subKey in subKeys)
                        {
                            using (Microsoft.Win32.RegistryKey propertiesKey = productsKey.OpenSubKey(subKey + "\\InstallProperties"))
                            {
                                if (propertiesKey != null)
                                {
                                    string val = propertiesKey.GetValue("DisplayName") as string;
                                    if (string.IsNullOrEmpty(val) || !val.Equals("CommunicationsClients"))
                                        continue;

                                    // The first matching product wins. InstallLocation may be
                                    // absent, which leaves InstallPath null rather than empty.
                                    InstallPath = propertiesKey.GetValue("InstallLocation") as string;
                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion
#endregion
    }
}
