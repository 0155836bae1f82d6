/*
 * Tests the launcher's core helpers with xUnit. They cover how the config file stores, migrates
 * and clamps its values, how chunks and delta patches are rejected, the order in which the
 * language is chosen, and how versions, byte sizes and command-line flags are handled. The config
 * and delta tests use their own TempDir. The Loc test changes the thread's UI culture and writes
 * the saved language file under LocalApplicationData, and it restores Spanish and the original
 * culture in its finally block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using M2Launcher.Core;
using M2Pack;
using Xunit;

namespace M2Launcher.Tests
{
    public class CoreTests
    {
        [Fact]
        public void Token_is_saved_encrypted_and_read_back()
        {
            using (TempDir d = new TempDir())
            {
                LauncherConfig c = LauncherConfig.Load(d.Path);
                c.Token = "secreto-123";
                c.UpdateUrl = "http://127.0.0.1:1/";
                c.Save();

                // The raw file must not hold the token in plain text and must carry a tokenDpapi
                // entry instead, while a fresh Load still gives back the original token and URL.
                string text = File.ReadAllText(c.FilePath);
                Assert.DoesNotContain("secreto-123", text);
                Assert.Contains("tokenDpapi", text);
                LauncherConfig back = LauncherConfig.Load(d.Path);
                Assert.Equal("secreto-123", back.Token);
                Assert.Equal("http://127.0.0.1:1/", back.UpdateUrl);
            }
        }

        [Fact]
        public void Plain_token_is_migrated_to_the_encrypted_form()
        {
            using (TempDir d = new TempDir())
            {
                // Writes the older format, with the token in plain text, to check that Load
                // rewrites the file without that value and that a second Load can still read the
                // token.
                File.WriteAllText(d["launcher.json"], "{\"token\": \"viejo-456\", \"server\": \"127.0.0.1\"}");

                LauncherConfig c = LauncherConfig.Load(d.Path);

                Assert.Equal("viejo-456", c.Token);
                Assert.Equal("127.0.0.1", c.Server);
                string text = File.ReadAllText(d["launcher.json"]);
                Assert.DoesNotContain("viejo-456", text);
                Assert.Equal("viejo-456", LauncherConfig.Load(d.Path).Token);
            }
        }

        [Fact]
        public void Broken_file_gives_defaults_untouched_and_parallel_is_clamped()
        {
            using (TempDir d = new TempDir())
            {
                // Truncated JSON must give the defaults (empty server, 6 in parallel, the default
                // URL) and must leave the broken file byte for byte as it was.
                File.WriteAllText(d["launcher.json"], "{\"server\": \"x\", ");
                LauncherConfig c = LauncherConfig.Load(d.Path);
                Assert.Equal("", c.Server);
                Assert.Equal(6, c.Parallel);
                Assert.Equal(AppInfo.DefaultUpdateUrl, c.UpdateUrl);
                Assert.Equal("{\"server\": \"x\", ", File.ReadAllText(d["launcher.json"]));

                // 99 comes back as 16 and 0 as 1, so parallel is held within 1 to 16.
                File.WriteAllText(d["launcher.json"], "{\"parallel\": 99}");
                Assert.Equal(16, LauncherConfig.Load(d.Path).Parallel);
                File.WriteAllText(d["launcher.json"], "{\"parallel\": 0}");
                Assert.Equal(1, LauncherConfig.Load(d.Path).Parallel);
            }
        }

        [Fact]
        public void Decompress_rejects_what_is_not_the_chunk()
        {
            byte[] plain = Encoding.UTF8.GetBytes("un bloque del juego");
            byte[] gz = TestServer.Gzip(plain);
            string hash = Hashing.Sha256(plain);

            // Decompress takes the compressed bytes, how many of them to use, the expected size
            // and the expected SHA-256, and answers null on any mismatch. The calls below feed it
            // raw bytes, an expected size one byte too small, the hash of the compressed data
            // instead of the plain data, and only half of the compressed length.
            Assert.Equal(plain, Pack.Decompress(gz, gz.Length, plain.Length, hash));
            Assert.Null(Pack.Decompress(plain, plain.Length, plain.Length, hash));       // not gzip
            Assert.Null(Pack.Decompress(gz, gz.Length, plain.Length - 1, hash));         // longer than said
            Assert.Null(Pack.Decompress(gz, gz.Length, plain.Length, Hashing.Sha256(gz))); // another hash
            Assert.Null(Pack.Decompress(gz, gz.Length / 2, plain.Length, hash));         // cut short
        }

        [Fact]
        public void Delta_rejects_a_bad_magic_a_truncated_patch_and_a_copy_past_the_base()
        {
            using (TempDir d = new TempDir())
            {
                // The base is 100 zero bytes and the new file is ten ASCII digits, so applying the
                // created patch must give back exactly "0123456789".
                File.WriteAllBytes(d["base"], new byte[100]);
                File.WriteAllBytes(d["new"], Encoding.ASCII.GetBytes("0123456789"));
                MemoryStream ms = new MemoryStream();
                Delta.Create(d["base"], d["new"], ms);
                byte[] good = ms.ToArray();

                // Every patch under test is written to the same file and applied to the same base
                // and output, so only the patch bytes change between the calls.
                Action<byte[]> apply = patch =>
                {
                    File.WriteAllBytes(d["patch"], patch);
                    Delta.Apply(d["base"], d["patch"], d["out"], false, null);
                };
                apply(good);
                Assert.Equal("0123456789", File.ReadAllText(d["out"]));

                byte[] magic = (byte[])good.Clone();
                // Changing the first byte must fail the magic check, and dropping the last four
                // bytes must be caught as a truncated patch.
                magic[0] = (byte)'X';
                Assert.Throws<InvalidDataException>(() => apply(magic));
                Assert.Throws<InvalidDataException>(() => apply(good.Take(good.Length - 4).ToArray()));

                // COPY(offset 90, length 20) from a 100-byte base.
                MemoryStream past = new MemoryStream();
                BinaryWriter w = new BinaryWriter(past);
                // Reuses the first 8 bytes of the valid patch, then writes an op byte of 1, two
                // 64-bit values (90 and 20) and a 0 byte. Since 90 + 20 = 110 reaches past the
                // 100-byte base, Apply must throw.
                w.Write(good, 0, 8);
                w.Write((byte)1); w.Write(90L); w.Write(20L); w.Write((byte)0);
                Assert.Throws<InvalidDataException>(() => apply(past.ToArray()));
            }
        }

        [Fact]
        public void Loc_init_takes_the_flag_then_the_saved_choice_then_the_system()
        {
            // Keeps the thread's UI culture so that the finally block can restore it after the
            // culture switches below.
            CultureInfo ui = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Loc.Save(true);
                Loc.Init(null);
                Assert.True(Loc.English);
                Assert.Equal("Close the game to update.", Loc.T("Cierra el juego para poder actualizar."));
                Loc.Init("es");   // the flag wins over the saved choice
                Assert.False(Loc.English);

                Loc.Save(false);
                // An empty flag counts as no flag, so the saved Spanish choice decides here.
                Loc.Init("");
                Assert.False(Loc.English);

                string saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "M2Client", "launcher-idioma.txt");
                // Deleting the saved choice leaves only the system culture: de-DE must give
                // English and es-AR Spanish.
                File.Delete(saved);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                Loc.Init(null);
                Assert.True(Loc.English);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("es-AR");
                Loc.Init(null);
                Assert.False(Loc.English);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = ui;
                // Leaves Loc in Spanish so that later tests do not see the English set by this
                // one.
                Loc.Init("es");
            }
        }

        [Fact]
        public void CompareVersions_is_numeric_by_segment()
        {
            // 22 beats 3 segment by segment as numbers, although as strings it would sort first.
            // "1.0" equals "1.0.0", so a missing segment counts as zero, and null sorts below any
            // version.
            Assert.True(AppInfo.CompareVersions("1.0.22", "1.0.3") > 0);
            Assert.Equal(0, AppInfo.CompareVersions("1.0", "1.0.0"));
            Assert.True(AppInfo.CompareVersions("1.2-beta", "1.2.1") < 0);
            Assert.True(AppInfo.CompareVersions(null, "0.0.1") < 0);
        }

        [Fact]
        public void FormatBytes_picks_the_unit_and_decimals()
        {
            // The separator comes from the current culture, so the 1.5 KB case passes in cultures
            // that write a comma.
            string sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            Assert.Equal("512 B", AppInfo.FormatBytes(512));
            Assert.Equal("1" + sep + "5 KB", AppInfo.FormatBytes(1536));
            // 191889408 is exactly 183 × 1048576, and whole values print with no decimals. 2048 TB
            // shows that TB is the largest unit used.
            Assert.Equal("183 MB", AppInfo.FormatBytes(191889408));
            Assert.Equal("2048 TB", AppInfo.FormatBytes(2048.0 * (1L << 40)));
        }

        [Fact]
        public void LaunchOptions_reads_the_flags_and_passes_on_all_but_the_language()
        {
            LaunchOptions o = LaunchOptions.Parse(new[] { "--carpeta", @"C:\Juegos\M2 Client", "--idioma", "en", "--url", "http://127.0.0.1:8765/",
                "--clave", "a\"b", "--auto-instalar", "--sin-autoactualizar", "--instalar", "--destino", "D:\\x", "--captura", "foto.png", "novedades", "--consola" });

            Assert.Equal(@"C:\Juegos\M2 Client", o.InstallDir);
            Assert.Equal("en", o.Language);
            Assert.Equal("http://127.0.0.1:8765/", o.UpdateUrl);
            Assert.Equal("a\"b", o.Token);
            Assert.True(o.AutoInstall && o.NoSelfUpdate && o.ForceInstallPage && o.Console && o.CaptureOnly);
            Assert.Equal("D:\\x", o.InstallTarget);
            Assert.Equal("foto.png", o.CapturePath);
            Assert.Equal("novedades", o.CaptureWhat);
            // PassThrough keeps every flag in its original order except --idioma and its value.
            // Values with a space are quoted, and the quote inside a"b is escaped with a
            // backslash.
            Assert.Equal("--carpeta \"C:\\Juegos\\M2 Client\" --url http://127.0.0.1:8765/ --clave \"a\\\"b\" --auto-instalar --sin-autoactualizar --instalar --destino D:\\x --captura foto.png novedades --consola", o.PassThrough);
            // A capture target of "real" instead of "novedades" must leave CaptureOnly false.
            Assert.False(LaunchOptions.Parse(new[] { "--captura", "f.png", "real" }).CaptureOnly);
        }
    }
}
