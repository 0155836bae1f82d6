using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace M2Launcher.Core
{
    public static class AppInfo
    {
        // URL de respaldo si no viene embebida en el .exe (url.txt). Termina en barra.
        private const string BuiltInUpdateUrl = "http://203.0.113.10:8765/";

        public const string ProductName = "M2Client";
        public const string LauncherExeName = "M2Launcher.exe";
        public const string GameDirName = "Juego";

        public static string DefaultUpdateUrl
        {
            get
            {
                try
                {
                    using (Stream s = Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("M2Launcher.url.txt"))
                    {
                        if (s != null)
                        {
                            using (StreamReader r = new StreamReader(s))
                            {
                                string u = r.ReadToEnd().Trim();
                                // A resource of only whitespace falls through to the built-in URL.
                                if (u.Length > 0) return Net.NormalizeBase(u);
                            }
                        }
                    }
                }
                catch { }
                return BuiltInUpdateUrl;
            }
        }

        public static string DefaultToken
        {
            get
            {
                try
                {
                    using (Stream s = Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("M2Launcher.clave.txt"))
                    {
                        if (s != null)
                        {
                            using (StreamReader r = new StreamReader(s))
                                return r.ReadToEnd().Trim();
                        }
                    }
                }
                catch { }
                return "";
            }
        }

        public static string Version
        {
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        public static string ExePath
        {
            get { return System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName; }
        }

        public static string ExeDir
        {
            get { return Path.GetDirectoryName(ExePath); }
        }

        /// <summary>
        /// Donde el cliente del juego guarda sus datos: %LOCALAPPDATA%\M2Client\Saved.
        /// El launcher no lo escribe, sólo lo localiza.
        /// </summary>
        public static string GameSavedDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), ProductName, "Saved");
            }
        }

        /// <summary>
        /// Dónde se instala por omisión: %LOCALAPPDATA%\Programs\M2Client.
        /// </summary>
        public static string DefaultInstallDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", ProductName); }
        }

        /// <summary>
        /// Compara versiones "1.0.22" contra "1.0.3" segmento a segmento.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            int[] x = ParseVersion(a);
            int[] y = ParseVersion(b);
            // Missing segments count as 0, so "1.0" equals "1.0.0". Comparison is numeric:
            // "1.0.22" vs "1.0.3" compares 22 with 3 and returns positive.
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int xi = i < x.Length ? x[i] : 0;
                int yi = i < y.Length ? y[i] : 0;
                if (xi != yi) return xi.CompareTo(yi);
            }
            return 0;
        }

        private static int[] ParseVersion(string v)
        {
            List<int> r = new List<int>();
            // '-' and '+' also split, and non-numeric parts become 0. "1.2-beta" parses as [1, 2,
            // 0]. A null version is treated as "0".
            foreach (string part in (v ?? "0").Split(new[] { '.', '-', '+' }))
            {
                int n;
                r.Add(Int32.TryParse(part, out n) ? n : 0);
            }
            return r.ToArray();
        }

        /// <summary>
        /// Tamaños legibles para la GUI ("1.4 GB", "183 MB").
        /// </summary>
        public static string FormatBytes(double bytes)
        {
            string[] units = new[] { "B", "KB", "MB", "GB", "TB" };
            int u = 0;
            // Divides by 1024 until below 1024 or TB is reached. For example, 1536 gives "1.5 KB"
            // and 191,889,408 gives "183 MB". Values under 10 get one decimal place.
            while (bytes >= 1024 && u < units.Length - 1) { bytes /= 1024; u++; }
            return (u == 0 ? bytes.ToString("0") : bytes.ToString(bytes < 10 ? "0.0" : "0")) + " " + units[u];
        }

        public static string FormatDuration(double seconds)
        {
            // NaN, infinity or a negative value, such as an unknown ETA, gives an empty string
            // rather than an exception.
            if (Double.IsNaN(seconds) || Double.IsInfinity(seconds) || seconds < 0) return "";
            // Rounded up, so 0.2 s shows as "1 s" rather than "0 s". For example, 3725 s gives "1
            // h 2 min".
            TimeSpan t = TimeSpan.FromSeconds(Math.Ceiling(seconds));
            if (t.TotalHours >= 1) return ((int)t.TotalHours) + " h " + t.Minutes + " min";
            if (t.TotalMinutes >= 1) return ((int)t.TotalMinutes) + " min " + t.Seconds + " s";
            return t.Seconds + " s";
        }
    }

    /// <summary>
    /// Config del launcher: launcher.json en la carpeta de instalación.
    /// </summary>
    public sealed class LauncherConfig
    {
        public string UpdateUrl = AppInfo.DefaultUpdateUrl;
        public string Token = AppInfo.DefaultToken;
        public bool Offline;
        public string Server = "";
        public string CustomServer = "";
        public bool AutoUpdate = true;
        public string ExtraArgs = "";
        public bool MinimizeOnPlay = true;
        public int Parallel = 6;
        /// <summary>Ruta a un JSON {"Name": "Contraseña", ...} con otras cuentas.</summary>
        public string AccountsFile = "";
        public string InstallDir;

        public string FilePath { get { return Path.Combine(InstallDir, "launcher.json"); } }
        public string GameDir { get { return Path.Combine(InstallDir, AppInfo.GameDirName); } }
        public string StateDir { get { return Path.Combine(InstallDir, ".m2"); } }

        public static bool ExistsIn(string dir)
        {
            return File.Exists(Path.Combine(dir, "launcher.json"));
        }

        public static LauncherConfig Load(string dir)
        {
            // A missing or unreadable file gives the defaults, with InstallDir set, so Load always
            // returns a usable config.
            LauncherConfig c = new LauncherConfig { InstallDir = dir };
            string f = c.FilePath;
            if (!File.Exists(f)) return c;
            bool migrated = false;
            try
            {
                object doc = Json.Parse(File.ReadAllText(f, Encoding.UTF8));
                c.UpdateUrl = Json.Str(doc, "updateUrl", c.UpdateUrl);
                string plain = Json.Str(doc, "token", "");
                string dpapi = Json.Str(doc, "tokenDpapi", "");
                c.Token = "";
                // An encrypted token takes priority over a plain one. If decryption fails, Token
                // stays empty and the embedded default is used below.
                if (!String.IsNullOrEmpty(dpapi))
                {
                    try { c.Token = UnprotectToken(dpapi); }
                    catch (Exception e)
                    {
                        // Otra cuenta de Windows o otra PC: quedarse sin clave
                        // dejaría fuera a todo el mundo, así que usamos la
                        // embebida de siempre.
                        Log.Write("No pude descifrar la clave de acceso de launcher.json (otra cuenta u otra PC?), uso la embebida: " + e.GetType().Name);
                    }
                }
                else if (!String.IsNullOrEmpty(plain))
                {
                    // Instalaciones con la clave en claro de versiones
                    // anteriores: se cifra en cuanto se vuelve a guardar.
                    c.Token = plain;
                    migrated = true;
                }
                if (String.IsNullOrEmpty(c.Token)) c.Token = AppInfo.DefaultToken;
                c.Server = Json.Str(doc, "server", "");
                c.CustomServer = Json.Str(doc, "customServer", "");
                c.Offline = Json.Bool(doc, "offline", false);
                c.AutoUpdate = Json.Bool(doc, "autoUpdate", true);
                c.ExtraArgs = Json.Str(doc, "extraArgs", "");
                c.MinimizeOnPlay = Json.Bool(doc, "minimizeOnPlay", true);
                // The value is clamped to 1..16, so a bad setting cannot create zero workers or
                // hundreds of connections.
                c.Parallel = (int)Math.Max(1, Math.Min(16, Json.Long(doc, "parallel", 6)));
                c.AccountsFile = Json.Str(doc, "accountsFile", "");
            }
            catch (Exception e)
            {
                Log.Write("launcher.json ilegible, uso valores por omision: " + e.Message);
            }
            // The rewrite happens only after the whole file parsed, so a broken launcher.json is
            // never overwritten with default values.
            if (migrated)
            {
                try { c.Save(); Log.Write("launcher.json: la clave de acceso quedo cifrada (DPAPI)"); }
                catch (Exception e) { Log.Write("No pude reescribir launcher.json con la clave cifrada: " + e.Message); }
            }
            return c;
        }

        /// <summary>
        /// La clave de acceso es un secreto de la cuenta del servidor: en launcher.json se guarda
        /// cifrada con DPAPI (CurrentUser) en vez de dejarla a la vista.
        /// </summary>
        private static readonly byte[] TokenEntropy = Encoding.UTF8.GetBytes("M2Launcher/token/v1");

        public static string ProtectToken(string token)
        {
            return Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(token), TokenEntropy, DataProtectionScope.CurrentUser));
        }

        public static string UnprotectToken(string protectedToken)
        {
            byte[] p = ProtectedData.Unprotect(Convert.FromBase64String(protectedToken),
                TokenEntropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(p);
        }

        public void Save()
        {
            Directory.CreateDirectory(InstallDir);
            Dictionary<string, object> o = new Dictionary<string, object>
            {
                {"updateUrl", UpdateUrl},
                {"server", Server},
                {"customServer", CustomServer},
                {"offline", Offline},
                {"autoUpdate", AutoUpdate},
                {"extraArgs", ExtraArgs},
                {"minimizeOnPlay", MinimizeOnPlay},
                {"parallel", Parallel},
                {"accountsFile", AccountsFile},
            };
            string tok = (Token ?? "").Trim();
            // La clave por omisión va dentro del propio .exe y no se guarda. Sólo se
            // guarda, cifrada, una clave distinta de esa.
            if (tok.Length > 0 && tok != AppInfo.DefaultToken)
                o["tokenDpapi"] = ProtectToken(tok);
            string f = FilePath;
            string tmp = f + ".tmp";
            // Written to .tmp without a BOM and then swapped in, so a crash mid-write leaves the
            // previous launcher.json intact.
            File.WriteAllText(tmp, Json.Write(o, true), new UTF8Encoding(false));
            FileOps.ReplaceFile(tmp, f);
        }
    }

    public static class Log
    {
        private static readonly object Sync = new object();
        public static string FilePath;
        public static bool Console;

        public static void Write(string msg)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + msg;
            // The timestamp is taken outside the lock; the lock keeps concurrent writers from
            // interleaving lines and from racing the rotation.
            lock (Sync)
            {
                if (Console) System.Console.WriteLine(line);
                // With no FilePath, messages go only to the console, if enabled.
                if (FilePath == null) return;
                try
                {
                    FileInfo fi = new FileInfo(FilePath);
                    // Above 2 MiB the current log becomes .1, overwriting any older .1, so at most
                    // about 4 MiB is kept. Errors here are swallowed so logging never breaks the
                    // caller.
                    if (fi.Exists && fi.Length > 2 * 1024 * 1024)
                    {
                        // Un registro que crece sin tope acaba ocupando el disco si el
                        // jugador deja el launcher abierto un par de días.
                        File.Copy(FilePath, FilePath + ".1", true);
                        File.Delete(FilePath);
                    }
                    File.AppendAllText(FilePath, line + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            }
        }
    }

    public static class FileOps
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool MoveFileEx(string existing, string target, int flags);

        private const int MOVEFILE_REPLACE_EXISTING = 0x1;
        private const int MOVEFILE_WRITE_THROUGH = 0x8;

        /// <summary>
        /// Sustituye target con source de una sola vez (File.Move no reemplaza);
        /// con MOVEFILE_WRITE_THROUGH no vuelve hasta que el cambio está en disco.
        /// </summary>
        public static void ReplaceFile(string source, string target)
        {
            // MoveFileEx needs both paths on the same volume for an atomic rename. The Win32 error
            // code is read right after the failed call.
            if (!MoveFileEx(source, target, MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH))
                throw new IOException("No pude reemplazar " + target + " (error " +
                    System.Runtime.InteropServices.Marshal.GetLastWin32Error() + ")");
        }

        /// <summary>
        /// Espacio libre en la unidad de la ruta; si no se puede saber, Int64.MaxValue.
        /// </summary>
        public static long FreeSpace(string path)
        {
            try
            {
                // If the drive cannot be queried, the maximum value is returned so a space check
                // never blocks the install.
                return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
            }
            catch { return Int64.MaxValue; }
        }

        /// <summary>
        /// Ruta relativa que viene de un archivo descargado: se rechaza
        /// cualquier cosa que salga de la carpeta del juego ("..\..\Windows").
        /// </summary>
        public static string SafeCombine(string root, string relative)
        {
            // The trailing separator on baseDir keeps a sibling folder like "Juego2" from passing
            // the prefix test for "Juego". The comparison ignores case, as Windows paths do.
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            string baseDir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Ruta fuera de la carpeta del juego: " + relative);
            return full;
        }
    }

    /// <summary>
    /// Reporte de errores: registros del juego y del launcher, los datos de
    /// cierre con error del cliente, y qué Windows, qué CPU/GPU y qué servidor,
    /// todo en un .zip que el jugador puede adjuntar.
    /// </summary>
    public static class BugReport
    {
        public static string Create(LauncherConfig cfg, string installedVersion, string serverHost, string outDir = null)
        {
            string dir = outDir ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(dir);
            string zip = Path.Combine(dir, "M2Client-reporte-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
            using (var z = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
            {
                // Los últimos 3 registros bastan para ver qué hizo el juego o el
                // launcher antes del problema.
                string logs = GameRunner.LogsDir;
                if (Directory.Exists(logs))
                {
                    foreach (FileInfo f in new DirectoryInfo(logs).GetFiles("*.log")
                        .OrderByDescending(f => f.LastWriteTimeUtc).Take(3))
                        AddFile(z, f.FullName, "logs/" + f.Name);
                }
                // Los datos que deja el cliente del juego al cerrarse con error:
                // sólo la carpeta más reciente, si es de menos de una semana.
                string crashes = Path.Combine(AppInfo.GameSavedDir, "Crashes");
                if (Directory.Exists(crashes))
                {
                    // Only the newest crash folder is considered, and only if written in the last
                    // 7 days. Files of 64 MiB or more are skipped.
                    DirectoryInfo last = new DirectoryInfo(crashes).GetDirectories()
                        .OrderByDescending(d => d.LastWriteTimeUtc).FirstOrDefault();
                    if (last != null && last.LastWriteTimeUtc > DateTime.UtcNow.AddDays(-7))
                        foreach (FileInfo f in last.GetFiles())
                            if (f.Length < 64L * 1024 * 1024)   // sin dumps enormes
                                AddFile(z, f.FullName, "crash/" + f.Name);
                }
                string launcherLog = Path.Combine(cfg.StateDir, "launcher.log");
                if (File.Exists(launcherLog)) AddFile(z, launcherLog, "launcher.log");

                // info.txt is written inside the using for the zip, so it is added before the
                // archive is closed.
                using (StreamWriter w = new StreamWriter(z.CreateEntry("info.txt").Open(), new UTF8Encoding(false)))
                    w.Write(SystemInfo(cfg, installedVersion, serverHost));
            }
            Log.Write("Reporte creado: " + zip);
            return zip;
        }

        private static void AddFile(System.IO.Compression.ZipArchive z, string path, string name)
        {
            try
            {
                // FileShare.ReadWrite | Delete lets the report read logs that the game or launcher
                // still has open. A file that cannot be read is logged and skipped, not fatal.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (Stream dst = z.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal).Open())
                    fs.CopyTo(dst);
            }
            catch (Exception e)
            {
                Log.Write("No pude agregar " + path + " al reporte: " + e.Message);
            }
        }

        public static string SystemInfo(LauncherConfig cfg, string installedVersion, string serverHost)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Reporte de M2Client " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
            sb.AppendLine("Versión del juego: " + (installedVersion ?? "(no instalado)"));
            sb.AppendLine("Launcher: " + AppInfo.Version);
            sb.AppendLine("Servidor: " + (cfg.Offline ? "(sin conexión)" : serverHost));
            sb.AppendLine("Carpeta: " + cfg.InstallDir);
            sb.AppendLine("Actualizaciones: " + cfg.UpdateUrl);
            sb.AppendLine("Windows: " + Environment.OSVersion.VersionString +
                (Environment.Is64BitOperatingSystem ? " (64 bits)" : " (32 bits)"));
            sb.AppendLine("CPU: " + Wmi("Win32_Processor", "Name") + " (" + Environment.ProcessorCount + " hilos)");
            sb.AppendLine("GPU: " + Wmi("Win32_VideoController", "Name") + ", driver " + Wmi("Win32_VideoController", "DriverVersion"));
            string ram = Wmi("Win32_ComputerSystem", "TotalPhysicalMemory");
            long ramBytes;
            // The raw byte count is kept if it does not parse as a number.
            if (Int64.TryParse(ram, out ramBytes)) ram = AppInfo.FormatBytes(ramBytes);
            sb.AppendLine("RAM: " + ram);
            sb.AppendLine();
            sb.AppendLine("Qué pasó (escríbelo en el mensaje junto con el .zip):");
            sb.AppendLine("- Qué estabas haciendo:");
            sb.AppendLine("- Qué esperabas que pasara:");
            sb.AppendLine("- Qué pasó en cambio:");
            sb.AppendLine("- ¿Se repite siempre? Pasos para repetirlo:");
            return sb.ToString();
        }

        private static string Wmi(string cls, string prop)
        {
            try
            {
                List<string> vals = new List<string>();
                using (var s = new System.Management.ManagementObjectSearcher("SELECT " + prop + " FROM " + cls))
                    foreach (var o in s.Get())
                        using (o)
                        {
                            object v = o[prop];
                            if (v != null) vals.Add(v.ToString().Trim());
                        }
                // Several instances, such as two GPUs, are joined with " / ". Any WMI failure
                // gives "?" so the report is still created.
                return vals.Count > 0 ? String.Join(" / ", vals) : "?";
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Abre el Explorador con el archivo ya seleccionado.
        /// </summary>
        public static void Reveal(string path)
        {
            // The path is quoted so spaces in folder names survive /select.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
                "/select,\"" + path + "\"") { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Bajada de bloques: se guardan en la caché por su hash, Range permite
    /// seguir donde se cortó y cada bloque se valida contra su SHA-256 antes
    /// de usarlo.
    /// </summary>
    public sealed class Downloader
    {
        private readonly Net net;
        private readonly string cacheDir;
        private long received;

        public Downloader(Net net, string cacheDir)
        {
            this.net = net;
            this.cacheDir = cacheDir;
            Directory.CreateDirectory(cacheDir);
        }

        public long Received { get { return Interlocked.Read(ref received); } }

        public string CachedPath(string hash) { return Path.Combine(cacheDir, hash); }
        private string PartPath(string hash) { return Path.Combine(cacheDir, hash + ".gz.part"); }

        /// <summary>
        /// Bytes que no hay que volver a bajar para este bloque: el bloque ya
        /// completo en la caché, o el .part de una sesión anterior que no supera
        /// el tamaño comprimido esperado.
        /// </summary>
        public long AlreadyHave(RemoteChunk c)
        {
            FileInfo f = new FileInfo(CachedPath(c.Hash));
            // A complete cached chunk counts as its compressed size (ZSize), the same unit the
            // .part files and received use. It is not counted as its plain size.
            if (f.Exists && f.Length == c.Size) return c.ZSize;
            FileInfo p = new FileInfo(PartPath(c.Hash));
            // A .part larger than ZSize cannot be resumed and counts as 0.
            if (!p.Exists || p.Length > c.ZSize) return 0;
            return p.Length;
        }

        /// <summary>Varias tareas se reparten los bloques.</summary>
        public async Task DownloadAllAsync(IList<RemoteChunk> jobs, int parallel, CancellationToken ct)
        {
            // Bytes already in the cache or in .part files are counted up front, so progress
            // starts at what is on disk rather than at zero.
            long cached = 0;
            foreach (RemoteChunk c in jobs) cached += AlreadyHave(c);
            Interlocked.Add(ref received, cached);

            int next = -1;
            Exception failure = null;
            using (CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                List<Task> workers = new List<Task>();
                for (int i = 0; i < Math.Max(1, parallel); i++)
                {
                    workers.Add(Task.Run(async () =>
                    {
                        try
                        {
                            while (true)
                            {
                                // Work is handed out by a shared counter instead of fixed slices,
                                // so a slow chunk never leaves the other workers idle.
                                int k = Interlocked.Increment(ref next);
                                if (k >= jobs.Count) break;
                                stop.Token.ThrowIfCancellationRequested();
                                // counted is true because DownloadAllAsync already added
                                // AlreadyHave for every job to received.
                                await DownloadOneAsync(jobs[k], stop.Token, counted: true).ConfigureAwait(false);
                            }
                        }
                        catch (Exception e) when (!(e is OperationCanceledException))
                        {
                            // Only the first error is kept; later errors, often cancellations
                            // triggered by stop.Cancel, are dropped.
                            Interlocked.CompareExchange(ref failure, e, null);
                            // Cancelling the linked source stops the other workers at their next
                            // chunk or read, but it does not cancel the caller's token.
                            stop.Cancel();
                        }
                    }));
                }
                // Workers that exit through the cancellation raised by stop end up here; a real
                // error was already captured in failure.
                try { await Task.WhenAll(workers).ConfigureAwait(false); } catch (OperationCanceledException) { }
            }
            // The caller's cancellation is checked before the stored failure, so a user cancel
            // surfaces as OperationCanceledException even if a worker also failed.
            ct.ThrowIfCancellationRequested();
            if (failure != null) throw failure;
        }

        /// <summary>
        /// Baja un bloque, valida gzip + SHA-256 del plano y lo deja en la caché.
        /// <paramref name="counted"/> es para quien ya apartó sus bytes en
        /// AlreadyHave(); un bloque pedido suelto cuenta los suyos.
        /// </summary>
        public async Task<byte[]> DownloadOneAsync(RemoteChunk c, CancellationToken ct, bool counted = false)
        {
            string final = CachedPath(c.Hash);
            string part = PartPath(c.Hash);

            if (File.Exists(final))
            {
                // Ya en la caché: si cuadra, no se vuelve a bajar ni a descomprimir nada.
                byte[] plain = File.ReadAllBytes(final);
                if (plain.Length == c.Size && Hashing.Sha256(plain) == c.Hash) return plain;
                // What AlreadyHave counted for this chunk (ZSize for a cached file of the right
                // length, else its .part) is taken back before the chunk is downloaded again.
                if (counted) Interlocked.Add(ref received, -AlreadyHave(c));
                File.Delete(final);          // corrupto o a medio escribir
                if (File.Exists(part)) File.Delete(part);
            }
            else if (!counted)
            {
                // El .part de una sesión anterior cuenta como ya bajado para que el
                // marcador no diga cifras contradictorias. Con counted ya se contó
                // en AlreadyHave().
                if (File.Exists(part)) Interlocked.Add(ref received, new FileInfo(part).Length);
            }

            string url = net.Url(M2Pack.Pack.BlobPath(c.Hash));
            Exception last = null;
            for (int attempt = 0; attempt < 6; attempt++)
            {
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                try
                {
                    if (have > c.ZSize)
                    {
                        // A .part larger than the expected compressed size cannot be resumed; its
                        // bytes come off received before it is deleted, except for a leftover that
                        // AlreadyHave counted as 0 (counted, first attempt).
                        if (!counted || attempt > 0) Interlocked.Add(ref received, -have);
                        File.Delete(part);
                        have = 0;
                    }
                    if (have < c.ZSize)
                        have = await FetchAsync(url, part, have, c.ZSize, ct).ConfigureAwait(false);

                    byte[] gz = File.ReadAllBytes(part);
                    // A file of the wrong length is never decompressed. A null from Decompress
                    // means the data failed to decompress or its SHA-256 did not match.
                    byte[] plain = gz.Length == c.ZSize
                        ? M2Pack.Pack.Decompress(gz, gz.Length, c.Size, c.Hash) : null;
                    if (plain == null)
                    {
                        // Its bytes were counted while downloading, so they are subtracted before
                        // the next attempt starts again from zero.
                        Interlocked.Add(ref received, -gz.Length);
                        File.Delete(part);       // corrupto: se vuelve a empezar
                        throw new InvalidDataException("el bloque " + c.Hash.Substring(0, 12) + " no coincide con su SHA-256");
                    }
                    // The plain data goes to a .tmp file and then replaces the final file in one
                    // step, so a crash never leaves a half-written file under the hash name. The
                    // .part is deleted only after that.
                    string tmp = final + ".tmp";
                    File.WriteAllBytes(tmp, plain);
                    FileOps.ReplaceFile(tmp, final);
                    File.Delete(part);
                    return plain;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception e)
                {
                    last = e;
                    Log.Write("Bloque " + c.Hash.Substring(0, 12) + " intento " + (attempt + 1) + ": " + e.Message);
                    // The wait doubles each attempt, capped at 16 s: 1, 2, 4, 8, 16 seconds, with
                    // no wait after the sixth attempt fails. It uses ct, so cancelling also ends
                    // the wait.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(16, 1 << attempt)), ct).ConfigureAwait(false);
                }
            }
            throw new IOException(Loc.F("No pude bajar un bloque tras varios intentos: {0}", last != null ? last.Message : "?"), last);
        }

        /// <summary>
        /// Ruta en la caché del delta (se guarda tal cual, sin descomprimir).
        /// </summary>
        public string PatchPath(RemotePatch p) { return Path.Combine(cacheDir, p.Sha256 + ".m2delta"); }

        public long PatchAlreadyHave(RemotePatch p)
        {
            FileInfo done = new FileInfo(PatchPath(p));
            if (done.Exists && done.Length == p.Size) return p.Size;
            FileInfo f = new FileInfo(PatchPath(p) + ".part");
            return (f.Exists && f.Length <= p.Size) ? f.Length : 0;
        }

        /// <summary>
        /// Baja un delta, validado contra su SHA-256 y su tamaño antes de usarlo.
        /// </summary>
        public async Task<string> DownloadPatchAsync(RemotePatch p, CancellationToken ct)
        {
            string final = PatchPath(p);
            string part = final + ".part";
            if (File.Exists(final))
            {
                // Sólo si el delta está entero y su SHA-256 cuadra se da por bajado.
                if (new FileInfo(final).Length == p.Size && Hashing.Sha256File(final) == p.Sha256)
                {
                    // A patch found complete in the cache still adds its size to received, so
                    // progress includes it.
                    Interlocked.Add(ref received, p.Size);
                    return final;
                }
                File.Delete(final);          // corrupto o a medio escribir
            }
            // El .part de una sesión anterior no arranca a cero: ya cuenta.
            if (File.Exists(part)) Interlocked.Add(ref received, new FileInfo(part).Length);

            string url = net.Url(p.Path);
            Exception last = null;
            for (int attempt = 0; attempt < 6; attempt++)
            {
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                try
                {
                    if (have > p.Size)
                    {
                        Interlocked.Add(ref received, -have);
                        File.Delete(part);
                        have = 0;
                    }
                    if (have < p.Size)
                        have = await FetchAsync(url, part, have, p.Size, ct).ConfigureAwait(false);
                    // A transfer that ends short of p.Size counts the same as a hash mismatch: the
                    // .part is deleted and its bytes come off received.
                    if (have != p.Size || Hashing.Sha256File(part) != p.Sha256)
                    {
                        Interlocked.Add(ref received, -have);
                        File.Delete(part);
                        throw new InvalidDataException("el parche " + p.Path + " no coincide con su SHA-256");
                    }
                    // The .part is already verified, so it is renamed straight into place, with no
                    // extra copy.
                    FileOps.ReplaceFile(part, final);
                    return final;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception e)
                {
                    last = e;
                    Log.Write("Parche " + p.Path + " intento " + (attempt + 1) + ": " + e.Message);
                    // Neither a missing file on the server nor a second hash mismatch will improve
                    // by retrying, so the loop gives up early. && binds tighter than ||, so these
                    // are two separate conditions.
                    if (e is HttpRequestException && e.Message.Contains("404") ||
                        e is InvalidDataException && attempt >= 1) break;
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(16, 1 << attempt)), ct).ConfigureAwait(false);
                }
            }
            throw new IOException("No pude bajar el parche " + p.Path + ": " + (last != null ? last.Message : "?"), last);
        }

        private async Task<long> FetchAsync(string url, string part, long have, long expected, CancellationToken ct)
        {
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // This asks only for the missing tail, from byte have onward. The server may
                // ignore the request and send the whole file.
                if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
                // Los encabezados sí tienen límite de tiempo: un proxy o un antivirus que no
                // responde dejaría la barra quieta para siempre.
                using (CancellationTokenSource headerTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The timeout covers only the wait for the headers, because
                    // ResponseHeadersRead returns before the body arrives. The body is timed per
                    // read below.
                    headerTimeout.CancelAfter(TimeSpan.FromSeconds(30));
                    HttpResponseMessage resp = await net.Http.SendAsync(req,
                        HttpCompletionOption.ResponseHeadersRead, headerTimeout.Token).ConfigureAwait(false);
                    using (resp)
                    {
                        // A 416 means the server cannot serve that offset. The .part is discarded
                        // and the retry loop starts again from zero.
                        if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                        {
                            Interlocked.Add(ref received, -have);
                            File.Delete(part);
                            throw new IOException("rango invalido, se vuelve a empezar");
                        }
                        if (resp.StatusCode == HttpStatusCode.NotFound)
                            throw new HttpRequestException("404 (no esta en el servidor)");
                        resp.EnsureSuccessStatusCode();
                        // Appending is done only on a 206. A 200 carries the whole file, so the
                        // .part is overwritten (FileMode.Create) and earlier bytes come off
                        // received.
                        bool append = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                        if (!append && have > 0)
                        {
                            Interlocked.Add(ref received, -have);
                            have = 0;
                        }
                        using (Stream body = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream fs = new FileStream(part,
                            append ? FileMode.Append : FileMode.Create, FileAccess.Write,
                            FileShare.None, 64 * 1024))
                        {
                            byte[] buf = new byte[64 * 1024];
                            while (true)
                            {
                                Task<int> read = body.ReadAsync(buf, 0, buf.Length, ct);
                                // Each read gets its own 30 s timer, so a slow but steady download
                                // is never cut off; only a read with no data for 30 s fails.
                                if (await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(30), ct)).ConfigureAwait(false) != read)
                                {
                                    // La barra se quedaría quieta sin rendirse nunca y el jugador
                                    // no sabría si esperar o cerrar.
                                    ct.ThrowIfCancellationRequested();
                                    // Disposing the response aborts the stuck read so it does not
                                    // stay pending after the throw.
                                    resp.Dispose();
                                    throw new TimeoutException("la descarga se quedo quieta 30 s");
                                }
                                int n = await read.ConfigureAwait(false);
                                if (n == 0) break;
                                await fs.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                                have += n;
                                // received grows as each block is written, so the progress bar
                                // moves during the download and not only when a chunk finishes.
                                Interlocked.Add(ref received, n);
                                // El servidor no tiene por qué portarse bien: más bytes de
                                // los esperados cortan la descarga antes de llenar el disco.
                                if (have > expected) throw new InvalidDataException("el bloque es mas grande de lo esperado");
                            }
                        }
                        return have;
                    }
                }
            }
        }
    }
}
