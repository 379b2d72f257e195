using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Windows;

namespace CommunicationsClients
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        internal static Context Context { get; private set; }

        /// <summary>
        /// Startup order: elevate, parse options, enable logging, detect an embedded repository,
        /// validate the modes, then run quietly or show the window.
        /// </summary>
        private void CciStart(object sender, StartupEventArgs e)
        {
            // A non-administrator instance starts an elevated copy and exits. It exits even when
            // the restart fails or is refused.
            if (Elevate(e.Args))
            {
                // the program is being restarted as elevated!
                Application.Current.Shutdown();
                return;
            }

            Context = new Context(e.Args);

            // begin diagnostics
            if (Context.LogEnabled)
                Logger.Enable(Context.LogPath);

            // in order to tell AutoUpdate that we have a "local repository to use
            string ourContent = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "repository.content");
            // The embedded repository is detected as repository.content next to the executable.
            // Installer.Run then connects to LocalRepositoryPath instead of Repository.
            Context.EmbeddedRepository = File.Exists(ourContent);
            if (Context.EmbeddedRepository)
            {
                Logger.Info("Running with an embedded repository");
                Context.LocalRepositoryPath = ourContent;
            }

            Logger.Info("Creating languge provider");
            // language provider must be in effect before loading controls
            // and before Installer reports a failure in quiet mode
            I18N.LanguageProvider = new Language.LanguageProvider();

            if (Context.ShowHelp)
            {
                MessageBox.Show(I18N.LanguageProvider.Get(Language.Phrases.general_help), "Communications Clients", MessageBoxButton.OK, MessageBoxImage.Information);
                Application.Current.Shutdown();
                return;
            }

            try
            {
                // Quiet and autostart both need a repository, because no user will enter one.
                if (Context.Quiet || Context.AutoStart)
                {
                    if (string.IsNullOrEmpty(Context.Repository))
                        throw new Exception("No repository defined for auto-start modes");
                }

                if (Context.Quiet)
                {
                    // Quiet mode also needs at least one operation. A failed check logs a warning
                    // and shuts down without installing.
                    if (string.IsNullOrEmpty(Context.InstallFeatures) && string.IsNullOrEmpty(Context.RemoveFeatures) && string.IsNullOrEmpty(Context.SetFeatures) && string.IsNullOrEmpty(Context.RepairFeatures))
                    {
                        throw new Exception("No operation has been set for quiet mode");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Failed to run CommunicationsClients: " + ex.Message);
                Application.Current.Shutdown();
                return;
            }

            if (Context.Quiet)
            {
                Logger.Info("Starting quiet install");
                // The InstallError result is not used here. Shutdown follows regardless of the
                // outcome.
                Installer.Run();
                Application.Current.Shutdown();
            }
            else
            {
                try
                {
                    Logger.Info("Creating MainWindow");
                    MainWindow mainWindow = new MainWindow();

                    mainWindow.AutoStart = Context.AutoStart;

                    Logger.Info("Showing installer");
                    mainWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    Logger.Warning("Failed to start installer: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Starts a new process with same commandline as current process when not already running elevated
        /// </summary>
        /// <param name="args">Arguments to run with for current instance</param>
        /// <returns>True if restarted, which should teminate the current process</returns>
        private static bool Elevate(string[] args)
        {
            bool isAdministrator = IsAdministrator();
            Logger.Info("Local user is administrator? " + isAdministrator.ToString());
            if (!isAdministrator)
            {
                try
                {
                    string executable = Process.GetCurrentProcess().MainModule.FileName;
                    ProcessStartInfo psi = new ProcessStartInfo(executable);
                    psi.Verb = "runas";                      // Elevate..
                    // The shell removed the quotes around each value, so they are put back: a
                    // value containing spaces stays one token for Context in the new process.
                    psi.Arguments = string.Join(" ", args.Select(arg => arg.Contains("=") ? arg.Insert(arg.IndexOf('=') + 1, "\"") + "\"" : arg));   // Forward arguments
                    Process.Start(psi);
                    Logger.Info("Restarting application as administrator");
                }
                catch { }
                return true;
            }
            return false;
        }

        private static bool IsAdministrator() {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }    
}
