using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CommunicationsClients
{
    /// <summary>
    /// Connects to the repository, checks system requirements, then installs AutoUpdate with
    /// arguments built from App.Context.
    /// </summary>
    static class Installer
    {
        /// <summary>
        /// Runs the installer
        /// </summary>
        /// <returns></returns>
        internal static Installer.InstallError Run(Action callback = null)
        {
            // An embedded repository takes priority over the configured one for the connection.
            // The configured Repository is still what gets passed to AutoUpdate.
            string remote = App.Context.EmbeddedRepository ? App.Context.LocalRepositoryPath : App.Context.Repository;
	        Logger.Info("Using repository: " + remote);
        
	        var client = new Repository.SimpleRepositoryConnection(remote);
	        if (!client.IsOnline)
	        {
                Logger.Warning("Connection to repository: " + remote + " failed!");
                return InstallError.RepositoryOffline;
	        }

            // we need to do a system requirements check first off
			Logger.Info("Checking system requirements ...");
            // The requirements module must succeed before anything is installed or written to the
            // registry.
            if (!client.InstallModule("system.requirements"))
            {
                // the system doesn't satisfy the minimum system requirements for installation
                // abort the process
                string caption = "Communications Clients";
                string message = I18N.LanguageProvider.Get(Language.Phrases.error_systemrequirements);

                Logger.Warning(message);

                // In quiet mode a failure is logged only, with no dialog shown.
                if (!App.Context.Quiet)
                    System.Windows.MessageBox.Show(message, caption, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);

                return InstallError.SystemRequirementCheckFailed;
            }

            // compile installarguments for autoupdate core
	        Logger.Info("Downloading AutoUpdate bootstrap to prepare for install");
	        // These keys are the argument names AutoUpdate receives.
	        var installArgs = new Dictionary<string, object>();

            // optional callback forwarded to AutoUpdate
            if (callback != null)
                installArgs["exec_callback"] = callback;

            // tag the registry with the repository when running from an embedded repository
            if (App.Context.EmbeddedRepository)
                SetRepositoryRegistry();			

            // required setup arguments to AutoUpdate
            installArgs["repository"] = App.Context.Repository;
            // Always set, so AutoUpdate runs without notifications from this launcher.
            installArgs["no_notify"] = true;

            if (App.Context.AutoStart)
                installArgs["autostart"] = true;

            if (App.Context.Quiet)
                installArgs["quiet"] = true;

            if (!string.IsNullOrEmpty(App.Context.InstallPath))
                installArgs["installpath"] = App.Context.InstallPath;

		    // When the launcher is renamed FaxPrinterDriver.exe, only the FPD feature is
		    // installed.
		    string executable = System.IO.Path.GetFileName(Assembly.GetExecutingAssembly().Location);
        	Logger.Info("Executable: " + executable);
        
	        if (executable.Equals("FaxPrinterDriver.exe", StringComparison.InvariantCultureIgnoreCase))
                installArgs["only"] = "FPD";

            // start install
            if (!string.IsNullOrEmpty(App.Context.SetFeatures))
                installArgs["set_features"] = App.Context.SetFeatures;
            else
            {
                // These are used only when no set list is given, because set_features takes
                // precedence over install and remove.
                if (!string.IsNullOrEmpty(App.Context.InstallFeatures))
                    installArgs["install_features"] = App.Context.InstallFeatures;

                if (!string.IsNullOrEmpty(App.Context.RemoveFeatures))
                    installArgs["remove_features"] = App.Context.RemoveFeatures;
            }

            // Repair is sent independently of the set, install and remove options.
            if (!string.IsNullOrEmpty(App.Context.RepairFeatures))
                installArgs["repair_features"] = App.Context.RepairFeatures;

            // if not defined, avoid sending this
            if (App.Context.LCID != 0)
                installArgs["lcid"] = App.Context.LCID;

            if (App.Context.Migrate)
                installArgs["migrate"] = true;

	        if (!client.InstallApplication("AutoUpdate", installArgs))
            {
                string caption = "Communications Clients";
                string message = I18N.LanguageProvider.Get(Language.Phrases.error_installservicefailed);

                Logger.Warning(message);

                if (!App.Context.Quiet)
                    System.Windows.MessageBox.Show(message, caption, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);

                return InstallError.AutoUpdateInstallFailed;
            }

            return InstallError.OK;
        }

        // in order to tag the registry with the repository path
        private static void SetRepositoryRegistry()
        {
            try
            {
                // create (HKLM:\SOFTWARE) anyway
                using (var soft = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default))
                {
                    using (var unify = soft.CreateSubKey(AppStrings.AU_REG_PATH, true))
                    {
                        // An empty repository still creates the key but writes no value.
                        if (!string.IsNullOrEmpty(App.Context.Repository))
                            unify.SetValue("repository", App.Context.Repository);
                    }
                }
            }
            catch
            {
				// whatever...
            }            

            // if 64 bit process try with 32 bit view
            if (Environment.Is64BitProcess)
            {
                try
                {
                    // create (HKLM:\SOFTWARE) anyway
                    using (var soft = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                    {
                        using (var unify = soft.CreateSubKey(AppStrings.AU_REG_PATH, true))
                        {
                            if (!string.IsNullOrEmpty(App.Context.Repository))
                                unify.SetValue("repository", App.Context.Repository);
                        }
                    }
                }
                catch
                {
                    // whatever...
                }
            }
        }

        /// <summary>
        /// Describes the exit code for the installer
        /// </summary>
        internal enum InstallError
        {
            /// <summary>
            /// Install launched successfully
            /// </summary>
            OK = 0,

            /// <summary>
            /// Failed to communicate with the repository
            /// </summary>
            RepositoryOffline = 1,

            /// <summary>
            /// Failed to meet system requirements (os version/bit, etc)
            /// </summary>
            SystemRequirementCheckFailed = 2,

            /// <summary>
            /// Failed to install autoupdate
            /// </summary>
            AutoUpdateInstallFailed = 3,

            /// <summary>
            /// Something horrible
            /// </summary>
            Unknown = 4,
        }
    }
}
