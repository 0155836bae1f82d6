/*
 * Checks the game-facing parts of the launcher against a real process and real folders. GameRunner
 * starts the game with its arguments and counts running copies per install. Installer writes
 * launcher.json, copies the launcher and removes what it installed, and BugReport zips the logs.
 * The game executable is compiled from C source with cc into the install, and WaitLogLine reads
 * back the command line the game writes to M2Client.log under GameRunner.LogsDir. The log folder
 * and the process list are shared across the machine, so these tests sit in the "Game" collection,
 * and a fresh GUID mark tells this run's log lines apart from older ones.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using M2Launcher.Core;
using Xunit;

namespace M2Launcher.Tests
{
    // These tests share %LOCALAPPDATA%\M2Client (the game's logs, user data) and the process
    // list, so they run alone.
    [CollectionDefinition("Game", DisableParallelization = true)]
    public sealed class GameCollection { }

    [Collection("Game")]
    public sealed class GameTests
    {
        /// <summary>
        /// Builds the stand-in game (stubs/juego/juego.c, found above the test assembly) with cc
        /// under the manifest's Exe in the game folder.
        /// </summary>
        private static void BuildGame(LauncherConfig cfg, Manifest m)
        {
            // Walks up from the test assembly's folder until one holds stubs/juego/juego.c. If no
            // ancestor does, GetDirectoryName eventually yields null and Path.Combine throws, so
            // the source tree must sit above the build output.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "juego", "juego.c"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            string exe = FileOps.SafeCombine(cfg.GameDir, m.Exe);
            // The executable's folder (Binarios for "Binarios/M2Client.exe") may not exist yet,
            // and cc does not create it.
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            // With UseShellExecute false, cc is run directly from PATH. Both paths are quoted so
            // spaces in the temporary folder survive.
            using (Process cc = Process.Start(new ProcessStartInfo("cc", "-o \"" + exe + "\" \"" + Path.Combine(dir, "stubs", "juego", "juego.c") + "\"") { UseShellExecute = false }))
            {
                // Waits for the compiler so the executable exists before Launch. A nonzero exit
                // fails the test here rather than later as a missing file.
                cc.WaitForExit();
                Assert.Equal(0, cc.ExitCode);
            }
        }

        /// <summary>
        /// Polls the game's log until a line with the mark appears and returns the newest such
        /// line. 200 tries at 50 ms give the game about ten seconds.
        /// </summary>
        private static string WaitLogLine(string mark)
        {
            string log = Path.Combine(GameRunner.LogsDir, "M2Client.log");
            for (int i = 0; i < 200; i++)
            {
                // LastOrDefault picks the most recent match. Since mark + "-2" also contains mark,
                // waiting on the bare mark only works before the second copy writes.
                string line = File.Exists(log) ? File.ReadAllLines(log).LastOrDefault(l => l.Contains(mark)) : null;
                if (line != null) return line;
                Thread.Sleep(50);
            }
            throw new TimeoutException("the game wrote no line with " + mark);
        }

        [Fact]
        public void PlayStartsTheGameWithItsArgumentsAndCountsTheOpenCopies()
        {
            using (TempDir t = new TempDir())
            {
                // A fresh GUID per run, passed through ExtraArgs, keeps log lines from earlier
                // runs from matching.
                string mark = Guid.NewGuid().ToString("N");
                LauncherConfig cfg = new LauncherConfig { InstallDir = t.Path, ExtraArgs = "-windowed -mark=" + mark };
                Manifest installed = new Manifest { Version = "1.0.0", Exe = "Binarios/M2Client.exe" };

                // Before BuildGame the executable is absent, so Launch throws with the localized
                // hint instead of starting anything, and nothing counts as running.
                FileNotFoundException missing = Assert.Throws<FileNotFoundException>(() => GameRunner.Launch(cfg, installed, "127.0.0.1"));
                Assert.Equal(Loc.T("Falta el ejecutable del juego: usa Verificar archivos."), missing.Message);
                Assert.Equal(0, GameRunner.RunningCount(cfg, installed));
                Assert.False(GameRunner.IsRunning(cfg));

                BuildGame(cfg, installed);
                Process first = GameRunner.Launch(cfg, installed, "127.0.0.1");
                Process second = null;
                try
                {
                    // The logged command line fixes the argument order: the executable name,
                    // -server (or -offline), -culture with Loc.Code, then ExtraArgs as given.
                    Assert.Equal("M2Client -server=127.0.0.1 -culture=" + Loc.Code + " -windowed -mark=" + mark, WaitLogLine(mark));
                    Assert.Equal(1, GameRunner.RunningCount(cfg, installed));
                    Assert.True(GameRunner.IsRunning(cfg));

                    // Offline: no server, -offline instead; a second copy counts as 2.
                    cfg.Offline = true;
                    cfg.ExtraArgs = "-mark=" + mark + "-2";
                    // The host is still passed, but cfg.Offline makes Launch drop -server and add
                    // -offline, as the next assertion shows.
                    second = GameRunner.Launch(cfg, installed, "127.0.0.1");
                    Assert.Equal("M2Client -offline -culture=" + Loc.Code + " -mark=" + mark + "-2", WaitLogLine(mark + "-2"));
                    Assert.Equal(2, GameRunner.RunningCount(cfg, installed));

                    // The same executable in another install does not count for this one.
                    LauncherConfig other = new LauncherConfig { InstallDir = t["otra"] };
                    // Counts only copies inside cfg's own install, so an InstallDir that holds no
                    // game sees neither running copy.
                    Assert.Equal(0, GameRunner.RunningCount(other, installed));
                    Assert.False(GameRunner.IsRunning(other));
                }
                finally
                {
                    // Both copies are killed and awaited even when an assertion fails, so no game
                    // outlives the test and the final counts can drop to zero.
                    foreach (Process p in new[] { first, second }.Where(p => p != null)) { p.Kill(); p.WaitForExit(); }
                }
                // Back to zero after the kills: the counts follow live processes, not the launches
                // made.
                Assert.Equal(0, GameRunner.RunningCount(cfg, installed));
                Assert.False(GameRunner.IsRunning(cfg));
            }
        }

        [Fact]
        public void InstallWritesTheConfigAndCopiesTheLauncherAndUninstallRemovesIt()
        {
            using (TempDir t = new TempDir())
            {
                // A nested folder that does not exist yet, which Install has to create.
                string dir = t["Juegos/M2Client"];
                // The URL is padded with spaces to show that Install trims it. The return value is
                // the path of the copied launcher.
                string launcher = Installer.Install(dir, " http://127.0.0.1:8765 ", "clave-secreta", true, true);
                Assert.Equal(Path.Combine(dir, AppInfo.LauncherExeName), launcher);
                // The copy must match the running launcher at AppInfo.ExePath byte for byte.
                Assert.Equal(File.ReadAllBytes(AppInfo.ExePath), File.ReadAllBytes(launcher));
                LauncherConfig cfg = LauncherConfig.Load(dir);
                Assert.Equal("http://127.0.0.1:8765/", cfg.UpdateUrl);
                Assert.Equal("clave-secreta", cfg.Token);

                // Blank URL and token keep what launcher.json already has.
                Installer.Install(dir, "", " ", false, false);
                cfg = LauncherConfig.Load(dir);
                Assert.Equal("http://127.0.0.1:8765/", cfg.UpdateUrl);
                Assert.Equal("clave-secreta", cfg.Token);

                // Files in the game folder and the state folder, plus the game's log folder, give
                // Uninstall something to remove.
                Directory.CreateDirectory(Path.Combine(cfg.GameDir, "Binarios"));
                File.WriteAllText(Path.Combine(cfg.GameDir, "Binarios", "M2Client.exe"), "x");
                Directory.CreateDirectory(cfg.StateDir);
                File.WriteAllText(Path.Combine(cfg.StateDir, "launcher.log"), "x");
                // The per-user folder under LocalApplicationData, named after the product. LogsDir
                // must lie inside it for the last check to mean anything.
                string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.ProductName);
                Directory.CreateDirectory(GameRunner.LogsDir);
                Assert.StartsWith(userData, GameRunner.LogsDir);

                // With false, Uninstall removes the game, the launcher's state and launcher.json,
                // but leaves the per-user data with the logs.
                Installer.Uninstall(cfg, false);
                Assert.False(Directory.Exists(cfg.GameDir));
                Assert.False(Directory.Exists(cfg.StateDir));
                Assert.False(File.Exists(cfg.FilePath));
                Assert.True(Directory.Exists(GameRunner.LogsDir));

                // With true, Uninstall also deletes the whole per-user folder, logs included,
                // which every test in the collection shares.
                Installer.Uninstall(cfg, true);
                Assert.False(Directory.Exists(userData));
            }
        }

        [Fact]
        public void BugReportHoldsInfoTheLauncherLogAndTheGamesNewestLog()
        {
            using (TempDir t = new TempDir())
            {
                LauncherConfig cfg = new LauncherConfig { InstallDir = t.Path };
                // Launcher and game logs with known contents, so the archive entries can be
                // compared exactly.
                Directory.CreateDirectory(cfg.StateDir);
                File.WriteAllText(Path.Combine(cfg.StateDir, "launcher.log"), "launcher");
                Directory.CreateDirectory(GameRunner.LogsDir);
                File.WriteAllText(Path.Combine(GameRunner.LogsDir, "M2Client.log"), "juego\n");

                // Create writes the zip under the given folder and returns its path. Only the
                // presence of info.txt is checked, not its contents.
                string zip = BugReport.Create(cfg, "1.0.0", "127.0.0.1", t["out"]);
                using (ZipArchive z = ZipFile.OpenRead(zip))
                {
                    Assert.Contains("info.txt", z.Entries.Select(e => e.FullName));
                    Assert.Equal("launcher", new StreamReader(z.GetEntry("launcher.log").Open()).ReadToEnd());
                    // The game's log is stored under logs/, apart from the launcher's log at the
                    // archive root.
                    Assert.Equal("juego\n", new StreamReader(z.GetEntry("logs/M2Client.log").Open()).ReadToEnd());
                }
            }
        }
    }
}
