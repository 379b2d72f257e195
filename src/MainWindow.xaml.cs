/*
 * Runs the interactive installer window, where the user confirms or enters the repository server
 * and starts the install. The constructor fills the server box from App.Context and applies the
 * display language. Pressing Next, or AutoStart when the window loads, disables input, writes the
 * box text back into App.Context.Repository and runs Installer.Run on a pool thread. Installer.Run
 * reads that value when it runs. An offline repository shows a warning and re-enables input so the
 * user can retry. Any other result shuts the application down.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace CommunicationsClients
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        internal static readonly DependencyProperty LanguageNameProperty = DependencyProperty.Register("LanguageName", typeof(string), typeof(MainWindow));

        internal string LanguageName
        {
            get { return (string)GetValue(LanguageNameProperty); }
            set { SetValue(LanguageNameProperty, value); }
        }

        internal bool AutoStart
        {
            get;
            set;
        }
        
        public MainWindow()
        {
            InitializeComponent();

            Logger.Info("Updating repository from CommandLine");
            if (!string.IsNullOrEmpty(App.Context.Repository))
                txtServer.Text = App.Context.Repository;

            Logger.Info("Updating language");
            UpdateLanguage();

            // App sets AutoStart only after the constructor returns, so the flag is read in
            // Loaded, which fires during ShowDialog, rather than here.
            Loaded += (x, y) => { if (AutoStart) cmdNext_Click(null, null); };

            Logger.Info("MainWindow Initialized");
        }

        private void SetEnabledState(bool state)
        {
            // Marshalled through the dispatcher because the exception path in cmdNext_Click calls
            // this from a thread-pool thread.
            Dispatcher.BeginInvoke(new Action(() => 
            {
                try
                {
                    txtServer.IsEnabled = state;
                    cmdNext.IsEnabled = state;
                    Cursor = state ? Cursors.Arrow : Cursors.Wait;
                }
                catch { }
            }));
        }

        private void UpdateLanguage()
        {
            int lcid = App.Context.LCID;
            // Context leaves LCID at 0 when the option is absent or not a number, for example
            // /lcid=abc.
            if (lcid == 0) // use CurrentCulture as a fallback (not when specified)
                lcid = System.Globalization.CultureInfo.CurrentCulture.LCID;

            var provider = I18N.LanguageProvider;
            // A culture the provider has no phrases for falls back to the provider's default, so
            // SetLanguage always gets a listed LCID.
            if (!provider.Languages.Contains(lcid))
                lcid = provider.GetDefaultLanguage();

            provider.SetLanguage(lcid);

            try
            {
                LanguageName = System.Globalization.CultureInfo.GetCultureInfo(lcid).NativeName;
            }
            catch
            {
                // GetCultureInfo throws for an LCID the system does not know.
                LanguageName = "ERR";
            }
        }

        private void txtServer_Loaded(object sender, RoutedEventArgs e)
        {
            txtServer.Focus();
            txtServer.SelectAll();
        }

        private void cmdNext_Click(object sender, RoutedEventArgs e)
        {
            SetEnabledState(false);

            // ensure that value is saved..
            App.Context.Repository = txtServer.Text;

            // Installer.Run connects to the repository and installs modules, so it runs off the UI
            // thread to keep the window responsive.
            ThreadPool.QueueUserWorkItem(_ => 
            {
                try
                {
					// The callback is forwarded to AutoUpdate as exec_callback. It hides the
					// window through SafeBeginInvoke, so the change happens on the UI thread
					// whichever thread calls it.
					Installer.InstallError status = Installer.Run(new Action(() => Dispatcher.SafeBeginInvoke(new Action(() => Visibility = Visibility.Hidden))));
                    // Only an offline repository is retried. Failed requirement checks and
                    // AutoUpdate failures have already shown their own message, and the
                    // application then closes.
                    if (status == Installer.InstallError.RepositoryOffline)
                    {
                        string caption = "Communications Clients";
                        string message = I18N.LanguageProvider.Get(CommunicationsClients.Language.Phrases.error_serveroffline);
                        MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                        Dispatcher.SafeBeginInvoke(new Action(() => SetEnabledState(true)));
                    }
                    else
                        Dispatcher.Invoke(new Action(() => Application.Current.Shutdown()));
                }
                catch (Exception ex)
                {
                    Logger.Warning("An unhandled exeption has occured: " + ex.Message + "\n" + ex.ToString());
                    if (!App.Context.Quiet)
                    {
                        string caption = "Communications Clients";
                        string message = I18N.LanguageProvider.Get(CommunicationsClients.Language.Phrases.error_unknown, ex.Message);
                        MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    SetEnabledState(true);
                }
            });
        }

        private void txtServer_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The box is the only source of the repository, so Next stays disabled while it is
            // empty.
            cmdNext.IsEnabled = !string.IsNullOrEmpty(txtServer.Text);
        }
    }
}
