/*
 * Routes every unhandled exception into one handler, whether it comes from any thread, from the
 * dispatcher or from building the main window. The handler appends the exception to crash.log in
 * the user's roaming application data folder, then shows a message box that gives the log path.
 * The domain-wide hook is attached in the constructor, so it is active before startup runs. A
 * shared flag stops an exception raised during logging or display from re-entering the handler.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;

namespace EnigmaSuite
{
    public partial class App : Application
    {
        public App()
        {
            // This event fires for exceptions on any thread, but it cannot mark them handled, so
            // the process still ends after the log and message.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                {
                    LogAndShowException(ex);
                }
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The dispatcher hook is attached here, while the domain-wide hook is attached in the
            // constructor.
            DispatcherUnhandledException += App_DispatcherUnhandledException;

            try
            {
                var window = new MainWindow();
                MainWindow = window;
                window.Show();
            }
            catch (Exception ex)
            {
                LogAndShowException(ex);
            }
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // MessageBox.Show pumps messages, so dispatcher exceptions raised while the box is
            // open arrive with the flag set and are swallowed instead of stacking more boxes.
            if (_isHandlingException)
            {
                e.Handled = true;
                return;
            }
            try
            {
                LogAndShowException(e.Exception);
                e.Handled = true;
            }
            catch
            {
                e.Handled = false;
            }
        }

        private bool _isHandlingException = false;

        private void LogAndShowException(Exception ex)
        {
            if (_isHandlingException) return;
            _isHandlingException = true;

            try
            {
                string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EnigmaSuite");
                Directory.CreateDirectory(appDataFolder);
                string logPath = Path.Combine(appDataFolder, "crash.log");

                string logEntry = $"[{DateTime.Now}] {ex}\n\n";
                File.AppendAllText(logPath, logEntry);

                MessageBox.Show(
                    "Odottamaton virhe sovelluksen suorituksessa:\n" + ex.Message + "\n\nLisätiedot lokissa:\n" + logPath,
                    "EnigmaSuite - Virhe",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
            }
            finally
            {
                // The flag is cleared in finally, so a later, unrelated exception is reported
                // again.
                _isHandlingException = false;
            }
        }
    }
}
