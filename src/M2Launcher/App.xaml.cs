/*
 * Starts the launcher: it logs unhandled exceptions, reads the command line, and sets console
 * logging and language. It then takes a per-user named mutex, shows the main window, and either
 * takes a capture and exits or runs normal startup.
 */
using System;
using System.Threading;
using System.Windows;
using M2Launcher.Core;

namespace M2Launcher
{
    public partial class App : Application
    {
        // Kept for the life of the process: one launcher at a time per user.
        private Mutex single;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherUnhandledException += (s, ev) => Log.Write("Error no controlado: " + ev.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, ev) => Log.Write("Error no controlado: " + ev.ExceptionObject);

            LaunchOptions opts = LaunchOptions.Parse(e.Args);
            Log.Console = opts.Console;
            // Must run before the mutex check, because the "already open" message is translated
            // with Loc.T.
            Loc.Init(opts.Language);

            bool mine;
            // The user name in the mutex name lets different users each run their own launcher.
            single = new Mutex(true, "M2Launcher-" + Environment.UserName, out mine);
            if (!mine)
            {
                // El launcher arranca su copia nueva justo antes de cerrarse (idioma,
                // actualización, primera instalación): se le dan unos segundos.
                try { mine = single.WaitOne(TimeSpan.FromSeconds(5)); }
                catch (AbandonedMutexException) { mine = true; }
                if (!mine)
                {
                    MessageBox.Show(Loc.T("El launcher ya está abierto."), "M2Client", MessageBoxButton.OK, MessageBoxImage.Information);
                    Shutdown();
                    return;
                }
            }

            M2Launcher.MainWindow window = new M2Launcher.MainWindow(opts);
            MainWindow = window;
            window.Show();
            if (opts.CapturePath != null)
            {
                // A capture run shuts the app down when done, while StartAsync leaves it open.
                await window.CaptureAsync(opts.CapturePath, opts.CaptureWhat);
                Shutdown();
            }
            else await window.StartAsync();
        }
    }
}
