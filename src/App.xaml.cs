/*
 * Startup runs as a chain of gates. A splash window shows progress while Bootstrapper initialises,
 * then a modal login runs. Only when both succeed does background sync start and the main window
 * open. A failed start or a cancelled login shuts the app down before any main window exists.
 */
using System;
using System.Windows;
using ZalnoRix.BusinessLogic;
using ZalnoRix.Helpers;
using ZalnoRix.Views;

namespace ZalnoRix
{
    public partial class App : Application
    {
        /// <summary>Set by Bootstrapper once the cloud service is built.</summary>
        public FirebaseService FirebaseService { get; set; }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var splash = new SplashScreenWindow();
            splash.Show();
            bool started = await Bootstrapper.InitialiseAsync(new Progress<string>(splash.SetStatus));
            splash.StopSplash();
            if (!started)
            {
                Shutdown();
                return;
            }

            var login = new LoginWindow();
            if (login.ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            new SyncManager().StartBackgroundSync();
            MainWindow = new MainWindow(login.SignedInUser);
            // Set here so that closing the main window ends the app, whatever other windows are
            // open.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
        }
    }
}
