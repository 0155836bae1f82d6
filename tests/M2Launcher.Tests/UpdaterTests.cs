/*
 * Checks Updater end to end against TestServer: planning an update from a manifest and applying it
 * into cfg.GameDir. It covers reusing chunks already on disk, applying binary patches with a
 * fallback to chunks when a patch builds the wrong file, repairing on verify, resuming a partial
 * blob with Range, and cancelling. xUnit builds a new instance per test, so each test gets its own
 * server, folder and config, and Dispose removes them. Remote reads a published manifest straight
 * from server.Files, so the request log holds only what the updater asks for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using M2Launcher.Core;
using M2Pack;
using Xunit;

namespace M2Launcher.Tests
{
    public class UpdaterTests : IDisposable
    {
        private readonly TestServer server = new TestServer();
        private readonly TempDir dir = new TempDir();
        private readonly LauncherConfig cfg;

        public UpdaterTests()
        {
            cfg = new LauncherConfig { InstallDir = dir.Path, UpdateUrl = server.Url };
        }

        public void Dispose() { server.Dispose(); dir.Dispose(); }

        /// <summary>
        /// Seeded, so every run publishes the same bytes.
        /// </summary>
        private static byte[] Random(int size, int seed)
        {
            byte[] b = new byte[size];
            new Random(seed).NextBytes(b);
            return b;
        }

        private Updater NewUpdater() { return new Updater(cfg, new Net(cfg.UpdateUrl, cfg.Token)); }

        /// <summary>Reads the published manifest back as the launcher does.</summary>
        private Manifest Remote(string version)
        {
            return Manifest.FromJson(Json.Parse(System.Text.Encoding.UTF8.GetString(server.Files["versions/" + version + "/manifest.json"])));
        }

        /// <summary>
        /// Plans, then applies with cfg.Parallel and no progress reporter. The plan is returned for
        /// its counters.
        /// </summary>
        private async Task<UpdatePlan> Update(Manifest target, bool verify = false, CancellationToken ct = default(CancellationToken))
        {
            Updater u = NewUpdater();
            UpdatePlan plan = await u.PlanAsync(target, verify, null, ct);
            await u.ApplyAsync(plan, cfg.Parallel, null, ct);
            return plan;
        }

        private byte[] Game(string rel) { return File.ReadAllBytes(Path.Combine(cfg.GameDir, rel)); }

        /// <summary>
        /// Only blob downloads count here; manifest and patch requests are left out.
        /// </summary>
        private string[] BlobRequests()
        {
            return server.Requests.Where(r => r.StartsWith("blobs/")).ToArray();
        }

        [Fact]
        public async Task Fresh_install_writes_every_file_and_records_the_version()
        {
            byte[] big = Random(2_500_000, 1), small = Random(1000, 2);
            server.Publish("1.0", new Dictionary<string, byte[]> { { "M2Client.exe", small }, { "Content/pak0.pak", big } });

            UpdatePlan plan = await Update(Remote("1.0"));

            Assert.Equal(big, Game("Content/pak0.pak"));
            Assert.Equal(small, Game("M2Client.exe"));
            // The installed record keeps version, exe and Total, the sum of file sizes: 2,500,000
            // + 1000 here.
            Manifest installed = NewUpdater().LoadInstalled();
            Assert.Equal("1.0", installed.Version);
            Assert.Equal("M2Client.exe", installed.Exe);
            Assert.Equal(big.Length + small.Length, installed.Total);
            // Nothing left to do once installed.
            Assert.True((await NewUpdater().PlanAsync(Remote("1.0"), false, null, CancellationToken.None)).NothingToDo);
        }

        [Fact]
        public async Task Update_reuses_chunks_on_disk_downloads_the_rest_and_deletes_dropped_files()
        {
            // a spans exactly three chunks, so one changed byte touches exactly one of them.
            byte[] a = Random(3 * Pack.ChunkSize, 3), b = Random(5000, 4), gone = Random(100, 5);
            server.Publish("1.0", new Dictionary<string, byte[]> { { "a.pak", a }, { "b.txt", b }, { "old/gone.txt", gone } });
            await Update(Remote("1.0"));
            // Drains the log so BlobRequests counts only the 2.0 update.
            while (server.Requests.TryDequeue(out _)) { }

            // 2.0: a's second chunk changes, b's bytes move to another name, gone.txt is dropped.
            byte[] a2 = (byte[])a.Clone();
            // Byte ChunkSize + 10 lies in a's second chunk, so only that chunk differs.
            a2[Pack.ChunkSize + 10] ^= 0xFF;
            server.Publish("2.0", new Dictionary<string, byte[]> { { "a.pak", a2 }, { "moved/b.txt", b } });
            UpdatePlan plan = await Update(Remote("2.0"));

            Assert.Equal(a2, Game("a.pak"));
            Assert.Equal(b, Game("moved/b.txt"));
            Assert.False(File.Exists(Path.Combine(cfg.GameDir, "old/gone.txt")));
            // The folder emptied by dropping old/gone.txt is removed as well.
            Assert.False(Directory.Exists(Path.Combine(cfg.GameDir, "old")));
            // Reused bytes are a's first and third chunks (2 × ChunkSize) plus all of b, taken
            // from its old name. The one changed chunk is the single blob fetched.
            Assert.Equal(2L * Pack.ChunkSize + b.Length, plan.ReusedBytes);
            Assert.Single(BlobRequests());
            Assert.Equal("2.0", NewUpdater().LoadInstalled().Version);
        }

        private RemotePatch ServePatch(string name, byte[] from, byte[] to)
        {
            // Both files are written at the install folder's root and overwritten on each call.
            string f = dir["from"], t = dir["to"];
            File.WriteAllBytes(f, from);
            File.WriteAllBytes(t, to);
            MemoryStream ms = new MemoryStream();
            // Delta.Create writes the patch that turns f into t; it is then gzipped and served
            // under patches/.
            Delta.Create(f, t, ms);
            byte[] gz = TestServer.Gzip(ms.ToArray());
            server.Files["patches/" + name] = gz;
            // From identifies the source content by hash, while Size and Sha256 describe the
            // gzipped patch as served.
            return new RemotePatch { From = Hashing.Sha256(from), FromVersion = "1.0", Path = "patches/" + name, Size = gz.Length, Sha256 = Hashing.Sha256(gz) };
        }

        [Fact]
        public async Task Patch_is_applied_and_a_broken_one_falls_back_to_blocks()
        {
            // Two chunks each; the flips at bytes 100 and 200 both fall in the first chunk.
            byte[] a = Random(2 * Pack.ChunkSize, 6), b = Random(2 * Pack.ChunkSize, 7);
            server.Publish("1.0", new Dictionary<string, byte[]> { { "a.pak", a }, { "b.pak", b } });
            await Update(Remote("1.0"));

            byte[] a2 = (byte[])a.Clone(), b2 = (byte[])b.Clone();
            a2[100] ^= 1;
            b2[200] ^= 1;
            server.Publish("2.0", new Dictionary<string, byte[]> { { "a.pak", a2 }, { "b.pak", b2 } });
            Manifest target = Remote("2.0");
            // The patch is added to the manifest read back, not to the one on the server.
            target.Files.Single(f => f.Path == "a.pak").Patches.Add(ServePatch("a", a, a2));
            // A patch that is what the server lists but builds another file.
            byte[] wrong = (byte[])b2.Clone();
            // b's patch therefore yields a file that differs from b2 at byte 300.
            wrong[300] ^= 1;
            target.Files.Single(f => f.Path == "b.pak").Patches.Add(ServePatch("b", b, wrong));
            // Drains the log so BlobRequests counts only this update.
            while (server.Requests.TryDequeue(out _)) { }

            Updater u = NewUpdater();
            UpdatePlan plan = await u.PlanAsync(target, false, null, CancellationToken.None);
            // Both files are planned as patches, so no blocks are queued up front. b's fallback
            // only happens during ApplyAsync.
            Assert.Equal(2, plan.PatchFiles);
            Assert.Empty(plan.Downloads);
            await u.ApplyAsync(plan, cfg.Parallel, null, CancellationToken.None);

            Assert.Equal(a2, Game("a.pak"));
            Assert.Equal(b2, Game("b.pak"));
            // a's patch applied; b's result did not match, so b was rebuilt from chunks.
            Assert.Equal(1, u.PatchedFiles);
            Assert.Equal(1, u.PatchFallbacks);
            // Only b's changed chunk came as a block.
            Assert.Single(BlobRequests());
        }

        [Fact]
        public async Task Verify_repairs_a_damaged_file()
        {
            // Seven bytes past two chunks leaves a short third chunk.
            byte[] a = Random(2 * Pack.ChunkSize + 7, 8);
            server.Publish("1.0", new Dictionary<string, byte[]> { { "a.pak", a } });
            await Update(Remote("1.0"));
            // Flips byte 5 in place, changing neither the size nor the installed record.
            using (FileStream fs = new FileStream(Path.Combine(cfg.GameDir, "a.pak"), FileMode.Open)) { fs.Position = 5; fs.WriteByte((byte)(a[5] ^ 1)); }

            // With verify, the files on disk are checked, so the damaged file is planned even
            // though the version is unchanged.
            UpdatePlan plan = await Update(Remote("1.0"), verify: true);

            Assert.Single(plan.Files);
            Assert.Equal(a, Game("a.pak"));
        }

        [Fact]
        public async Task Part_file_is_resumed_with_range()
        {
            // The assertion of a single blob request below means a fits in one chunk.
            byte[] a = Random(300_000, 9);
            Manifest m = server.Publish("1.0", new Dictionary<string, byte[]> { { "a.pak", a } });
            RemoteChunk c = m.Files[0].Chunks[0];
            byte[] blob = server.Files[Pack.BlobPath(c.Hash)];
            string cache = Path.Combine(cfg.StateDir, "cache");
            Directory.CreateDirectory(cache);
            // A partial download named HASH.gz.part in the state cache, holding the blob's first
            // 1000 bytes.
            File.WriteAllBytes(Path.Combine(cache, c.Hash + ".gz.part"), blob.Take(1000).ToArray());

            await Update(Remote("1.0"));

            Assert.Equal(a, Game("a.pak"));
            // Exactly one request, resuming that blob at byte 1000.
            Assert.Equal(new[] { Pack.BlobPath(c.Hash) + " bytes=1000-" }, BlobRequests());
        }

        [Fact]
        public async Task Cancel_stops_the_install_before_anything_is_committed()
        {
            server.Publish("1.0", new Dictionary<string, byte[]> { { "a.pak", Random(3 * Pack.ChunkSize, 10) } });
            CancellationTokenSource cts = new CancellationTokenSource();
            // The manifest is read without HTTP, so the first request this handler sees is a blob.
            server.Handler = c =>
            {
                // The first block asked cancels the install; the answer comes late.
                cts.Cancel();
                // The late answer keeps the download open while the token is cancelled. Returning
                // false lets Serve send the file as usual.
                Thread.Sleep(300);
                return false;
            };

            // Cancellation surfaces as OperationCanceledException or a subclass.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Update(Remote("1.0"), ct: cts.Token));

            // No installed record and no game file: nothing was committed.
            Assert.Null(NewUpdater().LoadInstalled());
            Assert.False(File.Exists(Path.Combine(cfg.GameDir, "a.pak")));
        }
    }
}
