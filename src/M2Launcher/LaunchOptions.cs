using System;
using System.Collections.Generic;
using System.Text;

namespace M2Launcher
{
    /// <summary>
    /// La línea de comandos del launcher:
    ///   --carpeta DIR          la instalación a abrir
    ///   --instalar             mostrar la página de instalación
    ///   --destino DIR          carpeta propuesta para instalar
    ///   --url URL              servidor de actualizaciones (se guarda en launcher.json)
    ///   --clave TOKEN          clave de acceso para una instalación nueva
    ///   --auto-instalar        instalar sin esperar un clic
    ///   --sin-autoactualizar   no actualizar el launcher
    ///   --captura PNG [QUE]    sacar una foto de la ventana (QUE: novedades, opciones, instalar,
    ///                          registro, descargando, actualizacion, real)
    ///   --idioma es|en         idioma de esta vez
    ///   --consola              el registro también a la consola
    /// </summary>
    public sealed class LaunchOptions
    {
        public string InstallDir;
        public bool ForceInstallPage;
        public string InstallTarget;
        public string UpdateUrl;
        public string Token;
        public bool AutoInstall;
        public bool NoSelfUpdate;
        public string CapturePath;
        public string CaptureWhat;
        /// <summary>Sólo la foto: no descarga ni arranca nada (todo menos "real").</summary>
        public bool CaptureOnly;
        public string Language;
        public bool Console;
        /// <summary>Los argumentos tal como vinieron, menos --idioma, para volver a arrancar.</summary>
        public string PassThrough = "";

        public static LaunchOptions Parse(string[] args)
        {
            LaunchOptions o = new LaunchOptions();
            List<string> keep = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // The value after a flag, or null when the line ends there.
                Func<string> next = () => i + 1 < args.Length ? args[++i] : null;
                int start = i;
                switch (a)
                {
                    case "--carpeta": o.InstallDir = next(); break;
                    case "--instalar": o.ForceInstallPage = true; break;
                    case "--destino": o.InstallTarget = next(); break;
                    case "--url": o.UpdateUrl = next(); break;
                    case "--clave": o.Token = next(); break;
                    case "--auto-instalar": o.AutoInstall = true; break;
                    case "--sin-autoactualizar": o.NoSelfUpdate = true; break;
                    case "--consola": o.Console = true; break;
                    case "--captura":
                        o.CapturePath = next();
                        if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) o.CaptureWhat = next();
                        o.CaptureOnly = o.CaptureWhat != "real";
                        break;
                    case "--idioma":
                        o.Language = next();
                        continue;
                }
                for (int k = start; k <= i; k++) keep.Add(Quote(args[k]));
            }
            o.PassThrough = string.Join(" ", keep);
            return o;
        }

        /// <summary>Quoted the way a Windows command line splits it back.</summary>
        private static string Quote(string a)
        {
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            StringBuilder sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in a)
            {
                if (c == '\\') { slashes++; continue; }
                // Backslashes before a quote are doubled, and the quote escaped.
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                sb.Append(c);
            }
            return sb.Append('\\', slashes * 2).Append('"').ToString();
        }
    }
}
