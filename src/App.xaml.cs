/*
 * Runs the application lifetime. On startup it hooks crash logging and loads saved settings to
 * apply theme, language and connectivity monitoring. It then shows the login dialog modally and
 * opens the main window only if the dialog returns true. On exit it builds a planning service from
 * new settings and history services and clears it, ignoring any error so shutdown still completes.
 * Errors from the UI dispatcher, the app domain and the startup sequence all go through
 * EcrireErreur.
 */
using System;
using System.Net;
using System.Windows;
using ControleTechniqueSMS.Services;

namespace ControleTechniqueSMS
{
    public partial class App : Application
    {
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                SettingsService settingsService = new SettingsService();
                PlanificationSmsService service = new PlanificationSmsService(settingsService, new HistoriqueService());
                // ViderTout runs on every exit, including after a refused login; the empty catch
                // keeps a failure here from skipping base.OnExit.
                service.ViderTout();
            }
            catch
            {
            }

            base.OnExit(e);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
                // Attached first so that exceptions raised later, on the UI thread or any other
                // thread, are written to crash.log.
                this.DispatcherUnhandledException += App_DispatcherUnhandledException;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            base.OnStartup(e);

            // Enables TLS 1.0, 1.1 and 1.2 for HTTPS calls made through ServicePointManager-based
            // classes such as HttpWebRequest and WebClient.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            try
            {
                SettingsService settingsService = new SettingsService();
                // Settings are loaded before any window is built, so theme and language are
                // already in effect in the login dialog.
                Models.AppSettings settings = settingsService.Charger();
                ThemeService.AppliquerTheme(settings.Theme);
                LocalizationService.Instance.ChangerLangue(settings.Langue);
                ConnectiviteService.Instance.DemarrerSurveillance();

                AuthService authService = new AuthService(settingsService);
                LoginWindow loginWindow = new LoginWindow(authService, settingsService);
                bool? resultat = loginWindow.ShowDialog();

                if (resultat == true)
                {
                    MainWindow mainWindow = new MainWindow();
                    this.MainWindow = mainWindow;
                    // From here on, closing the main window ends the application.
                    ShutdownMode = ShutdownMode.OnMainWindowClose;
                    mainWindow.Show();
                }
                else
                {
                    // A login dialog that returns false or null ends the application.
                    Shutdown();
                }
            }
            catch (Exception ex)
            {
                EcrireErreur(ex);
                Shutdown();
            }
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            EcrireErreur(e.Exception);
            // Marking the exception handled keeps the application running after it is logged.
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Passes null when ExceptionObject is not an Exception, so the log reads unknown;
            // unlike the dispatcher handler, this cannot keep the process alive.
            EcrireErreur(e.ExceptionObject as Exception);
        }

        private void EcrireErreur(Exception ex)
        {
            try
            {
                // WriteAllText replaces the file, so only the latest error is kept, in a path
                // relative to the current working directory.
                System.IO.File.WriteAllText("crash.log", ex == null ? "unknown" : ex.ToString());
            }
            catch
            {
            }
        }
    }
}
