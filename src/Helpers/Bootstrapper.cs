/*
 * Runs the startup sequence in a fixed order: database setup on a thread-pool thread, settings
 * load, optional cloud service construction, then schema migrations. Each step writes progress
 * lines to a plain text file beside the executable and reports to Logger on failure. Database,
 * settings and migration failures are rethrown to the outer catch, which shows an error box and
 * returns false, so later steps never run. A cloud failure is only logged and startup goes on.
 * CloudService can therefore still be null after a true result.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using ZalnoRix.BusinessLogic;
using ZalnoRix.Data;

namespace ZalnoRix.Helpers
{
    /// <summary>
    /// The single composition root. Call InitialiseAsync() once at application startup.
    /// </summary>
    internal static class Bootstrapper
    {
        /// <summary>
        /// Stays null when CurrentSettings is null or when constructing FirebaseService throws, so
        /// any consumer must check it before use.
        /// </summary>
        public static FirebaseService CloudService { get; private set; }

        /// <summary>
        /// Initialises all services in the correct order.
        /// Accepts an IProgress&lt;string&gt; so callers can show progress messages.
        /// </summary>
        public static async Task<bool> InitialiseAsync(IProgress<string> progress = null)
        {
            try
            {
                LogToFile("Bootstrapper initialization started");

                // 1. Database (must be first — everything depends on it)
                progress?.Report("Setting up local database...");
                LogToFile("Starting database initialization");
                try
                {
                    // Task.Run moves the synchronous DatabaseHelper.Initialize off the calling
                    // thread, so a UI caller keeps pumping messages; an exception thrown inside
                    // comes back out at the await and lands in the catch below.
                    await Task.Run(() => {
                        LogToFile("Calling DatabaseHelper.Initialize");
                        DatabaseHelper.Initialize();
                        LogToFile("DatabaseHelper.Initialize completed successfully");
                    });
                }
                catch (Exception dbEx)
                {
                    LogToFile("Database initialization failed: " + dbEx.Message);
                    Logger.Error("Database initialization failed", dbEx);
                    // A bare throw keeps the original stack trace and hands the exception to the
                    // outer catch, which ends startup with false.
                    throw;
                }

                // 2. Settings
                progress?.Report("Loading configuration settings...");
                LogToFile("Starting settings initialization");
                try
                {
                    LogToFile("Calling SettingsBLL.Instance.InitialiseAsync");
                    // Runs only after the database step has completed without throwing.
                    await SettingsBLL.Instance.InitialiseAsync();
                    LogToFile("SettingsBLL.Instance.InitialiseAsync completed successfully");
                }
                catch (Exception settingsEx)
                {
                    LogToFile("Settings initialization failed: " + settingsEx.Message);
                    Logger.Error("Settings initialization failed", settingsEx);
                    throw;
                }

                // 3. Cloud service (optional — failure is non-fatal)
                progress?.Report("Connecting to cloud services...");
                LogToFile("Starting Firebase initialization");
                try
                {
                    // Only construct the cloud service when settings are available
                    if (SettingsBLL.Instance.CurrentSettings != null)
                    {
                        // CurrentSettings is read after SettingsBLL has initialised, so the
                        // service gets the loaded configuration.
                        CloudService = new FirebaseService(SettingsBLL.Instance.CurrentSettings);
                        // Also expose via Application.Current if available
                        if (Application.Current != null)
                        {
                            // The dynamic cast sets a FirebaseService property on the running
                            // Application object at run time; if that type has no such property
                            // the binder throws and the empty catch swallows it, while
                            // CloudService stays set.
                            try { ((dynamic)Application.Current).FirebaseService = CloudService; }
                            catch { }
                        }
                        LogToFile("FirebaseService initialized successfully");
                    }
                    else
                    {
                        LogToFile("Firebase initialization skipped: CurrentSettings is null");
                    }
                }
                catch (Exception cloudEx)
                {
                    // There is no rethrow here, so a cloud failure leaves CloudService as it was
                    // and the migration step still runs.
                    LogToFile("Firebase initialization failed: " + cloudEx.Message);
                    Logger.Error("Firebase initialization failed", cloudEx);
                }

                // 4. Schema migrations
                progress?.Report("Applying database updates...");
                LogToFile("Starting database migrations");
                try
                {
                    LogToFile("Calling DatabaseMigration.ApplyPendingMigrationsAsync");
                    // Migrations come last; their failure still aborts startup even when the cloud
                    // step worked.
                    await DatabaseMigration.ApplyPendingMigrationsAsync();
                    LogToFile("DatabaseMigration.ApplyPendingMigrationsAsync completed successfully");
                }
                catch (Exception migrationEx)
                {
                    LogToFile("Database migration failed: " + migrationEx.Message);
                    Logger.Error("Database migration failed", migrationEx);
                    throw;
                }

                LogToFile("Bootstrapper initialization completed successfully");
                return true;
            }
            catch (Exception ex)
            {
                // Reached for any rethrown step failure; the stack trace goes only to the text
                // file, while Logger receives the exception object.
                LogToFile("Bootstrapper failed: " + ex.Message + "\n" + ex.StackTrace);
                Logger.Error("Bootstrapper failed", ex);
                try
                {
                    // Showing the box is wrapped on its own so a failure to display it cannot
                    // escape; the method returns false either way.
                    MessageBox.Show("Failed to start the application:\n" + ex.Message, "Critical Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Writes log messages to a file in the runtime directory.
        /// No external dependencies — works before all services are initialized.
        /// </summary>
        private static void LogToFile(string message)
        {
            try
            {
                // The log lives in the application folder and is only ever appended to, so it
                // grows across runs.
                var logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BootstrapperLog.txt");
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                // AppendAllText opens, writes and closes the file on each call, so every line is
                // on disk before the next step starts.
                File.AppendAllText(logFile, $"{timestamp} - {message}{Environment.NewLine}");
            }
            catch
            {
                // Silently fail if file logging itself fails
            }
        }
    }
}
