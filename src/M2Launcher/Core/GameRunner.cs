using System;
using System.Diagnostics;
using System.IO;

namespace M2Launcher.Core
{
    /// <summary>
    /// Abre el cliente del juego y cuenta las copias abiertas.
    /// </summary>
    public static class GameRunner
    {
        /// <summary>Los registros del juego: %LOCALAPPDATA%\M2Client\Saved\Logs.</summary>
        public static string LogsDir { get { return Path.Combine(AppInfo.GameSavedDir, "Logs"); } }

        private static string ExePath(LauncherConfig cfg, Manifest installed)
        {
            return FileOps.SafeCombine(cfg.GameDir, installed.Exe);
        }

        public static Process Launch(LauncherConfig cfg, Manifest installed, string host)
        {
            string exe = ExePath(cfg, installed);
            if (!File.Exists(exe)) throw new FileNotFoundException(Loc.T("Falta el ejecutable del juego: usa Verificar archivos."), exe);
            // El juego usa el idioma del launcher; los argumentos extra van tal cual se escribieron.
            string args = (cfg.Offline ? "-offline" : "-server=" + host) + " -culture=" + Loc.Code;
            if (!string.IsNullOrWhiteSpace(cfg.ExtraArgs)) args += " " + cfg.ExtraArgs;
            return Process.Start(new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)
            });
        }

        /// <summary>Cuántos procesos corren ese ejecutable (mismo nombre y misma ruta).</summary>
        public static int RunningCount(LauncherConfig cfg, Manifest installed)
        {
            string exe = ExePath(cfg, installed);
            int n = 0;
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
            {
                try
                {
                    if (string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase)) n++;
                }
                catch { }   // sin acceso: no es nuestro
                finally { p.Dispose(); }
            }
            return n;
        }

        /// <summary>Si algún proceso corre un ejecutable de la carpeta del juego.</summary>
        public static bool IsRunning(LauncherConfig cfg)
        {
            string dir = Path.GetFullPath(cfg.GameDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            bool found = false;
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (!found && p.MainModule.FileName.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) found = true;
                }
                catch { }   // sin acceso o ya cerrado
                finally { p.Dispose(); }
            }
            return found;
        }
    }
}
