/*
 * Checks RemoteReader against TestServer: reading latest.json into a Channel, the manifest it
 * points to, and the changelog and news with English falling back to Spanish. It also checks
 * SelfUpdate's version test. Signature.Keys is a static pair of public keys, main then backup.
 * When the main one is set, latest.json must come with a matching latest.json.sig, and
 * Signature.LastKey names which key verified it. Tests that change the keys restore them in
 * finally, because the next test reads the same static.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using M2Launcher.Core;
using Xunit;

namespace M2Launcher.Tests
{
    /// <summary>Signature.Keys is global: every test that reads a channel joins this collection.</summary>
    [Collection("Signature")]
    public class RemoteTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// Accepts an exception of any type so its localized message can be compared.
        /// </summary>
        private static async Task<Exception> Fails(Func<Task> f)
        {
            return await Assert.ThrowsAnyAsync<Exception>(f);
        }

        [Fact]
        public async Task ReadsTheChannelAndItsManifestAsCheckAsyncDoes()
        {
            // Saved so finally can restore the process-wide keys.
            string[] keys = Signature.Keys;
            // No main key, so signatures are neither required nor fetched.
            Signature.Keys = new string[] { null, null };
            try
            {
                using (TestServer srv = new TestServer())
                using (Net net = new Net(srv.Url, ""))
                {
                    // Publish also puts the manifest at versions/2.0.0/manifest.json, which
                    // latest.json below points to.
                    Manifest m = srv.Publish("2.0.0", new Dictionary<string, byte[]> { { "M2Client.exe", new byte[] { 1, 2, 3 } } });
                    // BOM included, as a file saved by Notepad.
                    srv.Files["latest.json"] = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(
                        "{\"game\":{\"version\":\"2.0.0\",\"manifest\":\"versions/2.0.0/manifest.json\",\"minLauncher\":\"1.0.0\"}," +
                        "\"launcher\":{\"version\":\"1.0.1\",\"path\":\"M2Launcher.exe\",\"sha256\":\"ab\"}," +
                        "\"servers\":[{\"name\":\"Uno\",\"nameEn\":\"One\",\"host\":\"127.0.0.1\"},{\"name\":\"Dos\",\"host\":\"localhost\"}]," +
                        "\"message\":\"Hola\",\"messageEn\":\"Hello\",\"movedTo\":\"http://127.0.0.1:1/\"}")).ToArray();

                    // The channel reads despite the UTF-8 BOM in front of the JSON.
                    Channel c = await RemoteReader.ReadChannelAsync(net, None);
                    Assert.Equal("2.0.0", c.Game.Version);
                    Assert.Equal("1.0.1", c.Launcher.Version);
                    // A server without nameEn gives an empty or null NameEn, which the
                    // concatenation turns into "Dos//localhost".
                    Assert.Equal(new[] { "Uno/One/127.0.0.1", "Dos//localhost" }, c.Servers.Select(s => s.Name + "/" + s.NameEn + "/" + s.Host));
                    Assert.Equal("Hola", c.Message);
                    Assert.Equal("Hello", c.MessageEn);
                    Assert.Equal("http://127.0.0.1:1/", c.MovedTo);
                    // latest.json has no register entry, so Register stays null.
                    Assert.Null(c.Register);
                    // Unsigned launcher: no signature is asked for, and the channel is not marked signed.
                    Assert.False(c.Signed);
                    Assert.DoesNotContain("latest.json.sig", srv.Requests);

                    // Fetched through c.Game.Manifest; it must match what Publish wrote.
                    Manifest got = await RemoteReader.ReadManifestAsync(net, c, None);
                    Assert.Equal(m.Files[0].Sha256, got.Files.Single().Sha256);

                    // minLauncher newer than this launcher (1.0.0): the manifest is not even asked for.
                    c.Game.MinLauncher = "1.0.10";
                    // This path is never requested (checked below), because the minLauncher check
                    // runs first.
                    c.Game.Manifest = "nope.json";
                    // 1.0.10 is above this launcher's 1.0.0, so the manifest is refused before any
                    // download.
                    Exception e = await Fails(() => RemoteReader.ReadManifestAsync(net, c, None));
                    Assert.Equal(Loc.T("Esta version del juego necesita un launcher mas nuevo."), e.Message);
                    Assert.DoesNotContain("nope.json", srv.Requests);

                    // A failing server ends in an error that names the file and the status.
                    srv.Files.TryRemove("latest.json", out _);
                    // Once latest.json is removed the server answers 404, and the error carries
                    // the file name and that status.
                    e = await Fails(() => RemoteReader.ReadChannelAsync(net, None));
                    Assert.Equal(Loc.F("No pude bajar {0}: {1}", "latest.json", "404 Not Found"), e.Message);
                }
                // Nobody listening: the same error, naming the file.
                using (Net net = new Net("http://127.0.0.1:1/", ""))
                {
                    // Port 1 has no listener. The message begins with the same text and an empty
                    // status, followed by whatever the connection failure reports.
                    Exception e = await Fails(() => RemoteReader.ReadChannelAsync(net, None));
                    Assert.StartsWith(Loc.F("No pude bajar {0}: {1}", "latest.json", ""), e.Message);
                }
            }
            finally { Signature.Keys = keys; }
        }

        private static string Sign(RSACryptoServiceProvider key, byte[] data)
        {
            // RSACryptoServiceProvider signs the exact bytes with PKCS#1 v1.5 over SHA-256. The
            // result is Base64 text, as a .sig file holds.
            return Convert.ToBase64String(key.SignData(data, SHA256.Create()));
        }

        [Fact]
        public async Task SignatureIsRequiredWithTheMainKeyAndTheBackupKeyIsNamed()
        {
            string[] keys = Signature.Keys;
            // Two 1024-bit key pairs made for this test; only their public halves go into
            // Signature.Keys.
            using (RSACryptoServiceProvider main = new RSACryptoServiceProvider(1024))
            using (RSACryptoServiceProvider backup = new RSACryptoServiceProvider(1024))
            using (TestServer srv = new TestServer())
            using (Net net = new Net(srv.Url, ""))
            {
                try
                {
                    // ToXmlString(false) exports the public key only. Index 0 is the main key and
                    // index 1 the backup.
                    Signature.Keys = new[] { main.ToXmlString(false), backup.ToXmlString(false) };
                    // Required follows from the main key being set.
                    Assert.True(Signature.Required);
                    byte[] latest = Encoding.UTF8.GetBytes("{\"game\":{\"version\":\"3.0.0\",\"manifest\":\"m.json\"}}");
                    srv.Files["latest.json"] = latest;

                    // With no latest.json.sig on the server, the channel is refused.
                    Exception e = await Fails(() => RemoteReader.ReadChannelAsync(net, None));
                    Assert.Equal(Loc.T("El servidor no tiene la firma de latest.json: no confío en esta actualización."), e.Message);

                    // Signed by the main key, but over other bytes (one space more).
                    srv.Files["latest.json.sig"] = Encoding.ASCII.GetBytes(Sign(main, latest.Concat(new byte[] { 32 }).ToArray()));
                    // A signature over one extra byte fails, so verification covers the exact
                    // bytes served.
                    e = await Fails(() => RemoteReader.ReadChannelAsync(net, None));
                    Assert.Equal(Loc.T("La firma de latest.json no coincide: no confío en esta actualización."), e.Message);
                    // Text that is not Base64 gives the same mismatch message rather than a
                    // different error.
                    srv.Files["latest.json.sig"] = Encoding.ASCII.GetBytes("no es base64!");
                    e = await Fails(() => RemoteReader.ReadChannelAsync(net, None));
                    Assert.Equal(Loc.T("La firma de latest.json no coincide: no confío en esta actualización."), e.Message);

                    // The trailing newline is tolerated, and the backup key alone verifies;
                    // LastKey then reports "respaldo".
                    srv.Files["latest.json.sig"] = Encoding.ASCII.GetBytes(Sign(backup, latest) + "\n");
                    Channel c = await RemoteReader.ReadChannelAsync(net, None);
                    Assert.True(c.Signed);
                    Assert.Equal("3.0.0", c.Game.Version);
                    Assert.Null(c.Launcher);
                    Assert.Equal("respaldo", Signature.LastKey);
                    // Signed with the main key again, LastKey switches to "principal".
                    srv.Files["latest.json.sig"] = Encoding.ASCII.GetBytes(Sign(main, latest));
                    Assert.True((await RemoteReader.ReadChannelAsync(net, None)).Signed);
                    Assert.Equal("principal", Signature.LastKey);

                    // Only a backup key built in: not required, nothing is checked.
                    Signature.Keys = new[] { null, backup.ToXmlString(false) };
                    // With no main key, this unreadable signature is ignored and the channel reads
                    // as unsigned.
                    srv.Files["latest.json.sig"] = Encoding.ASCII.GetBytes("x");
                    Assert.False((await RemoteReader.ReadChannelAsync(net, None)).Signed);
                }
                finally { Signature.Keys = keys; }
            }
        }

        [Fact]
        public async Task ChangelogAndNewsInEnglishFallBackToSpanish()
        {
            using (TestServer srv = new TestServer())
            using (Net net = new Net(srv.Url, ""))
            {
                // The first entry has a blank bodyEn and the second has no titleEn, so each field
                // falls back on its own.
                srv.Files["cl.json"] = Encoding.UTF8.GetBytes(
                    "[{\"version\":\"2.0.0\",\"date\":\"2024-02-01\",\"title\":\"Nuevo\",\"titleEn\":\"New\",\"body\":\"cuerpo\",\"bodyEn\":\" \"}," +
                    "{\"version\":\"1.0.0\",\"date\":\"2024-01-01\",\"title\":\"Viejo\",\"body\":\"*b*\",\"bodyEn\":\"*en*\"}]");
                srv.Files["news.json"] = Encoding.UTF8.GetBytes("[{\"title\":\"Noticia\",\"titleEn\":\"\",\"date\":\"hoy\",\"body\":\"es\",\"bodyEn\":\"en\"}]");
                Channel c = new Channel { Changelog = "cl.json", News = "news.json" };

                // true asks for English: each title and body uses its En field unless that field
                // is blank or missing, else the Spanish one.
                List<ChangelogEntry> en = await RemoteReader.ReadChangelogAsync(net, c, true, None);
                Assert.Equal(new[] { "2.0.0 2024-02-01 New cuerpo", "1.0.0 2024-01-01 Viejo *en*" },
                             en.Select(x => x.Version + " " + x.Date + " " + x.Title + " " + x.Body));
                // false gives the Spanish fields even where English ones exist.
                List<ChangelogEntry> es = await RemoteReader.ReadChangelogAsync(net, c, false, None);
                Assert.Equal(new[] { "Nuevo cuerpo", "Viejo *b*" }, es.Select(x => x.Title + " " + x.Body));

                NewsItem n = (await RemoteReader.ReadNewsAsync(net, c, true, None)).Single();
                // An empty titleEn falls back too, while the present bodyEn is used.
                Assert.Equal("Noticia hoy en", n.Title + " " + n.Date + " " + n.Body);

                // A channel without the paths: empty lists, nothing asked.
                int asked = srv.Requests.Count;
                // A Channel without Changelog or News paths yields empty lists without any
                // request, as the unchanged count shows.
                Assert.Empty(await RemoteReader.ReadChangelogAsync(net, new Channel(), true, None));
                Assert.Empty(await RemoteReader.ReadNewsAsync(net, new Channel(), true, None));
                Assert.Equal(asked, srv.Requests.Count);
            }
        }

        [Fact]
        public void SelfUpdateIsNewerComparesWithThisLauncher()
        {
            // The comparisons below hold only while this launcher is 1.0.0.
            Assert.Equal("1.0.0", AppInfo.Version);
            Func<string, bool> newer = v => SelfUpdate.IsNewer(new Channel { Launcher = new ChannelLauncher { Version = v } });
            Assert.True(newer("1.0.1"));
            // 1.0.10 counts as newer than 1.0.0, and 0.9.99 below as older.
            Assert.True(newer("1.0.10"));
            Assert.False(newer("1.0.0"));
            Assert.False(newer("0.9.99"));
            // A channel with no launcher entry is never newer.
            Assert.False(SelfUpdate.IsNewer(new Channel()));
        }
    }
}
