/*
 * Serves update files from memory over HTTP on the loopback address, and builds published versions
 * the way the launcher reads them. A background loop takes each request and logs its path and
 * Range into Requests. Handler gets the first chance to answer; otherwise Files is served by path
 * with 200, 206, 404 or 416 as fits. Publish splits files into chunks with Pack, stores each chunk
 * gzipped under its blob path and writes the manifest. TempDir gives each test its own folder, and
 * the assembly attribute turns off parallel runs for the whole assembly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using M2Launcher.Core;
using M2Pack;

// Loc.English, Signature's keys and the game's logs are process-wide: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace M2Launcher.Tests
{
    /// <summary>
    /// An update server inside the tests: HttpListener on 127.0.0.1, files by path, Range
    /// requests answered with 206, and a log of what was asked.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Keyed by path without the leading slash, e.g. "latest.json" or
        /// "versions/1.0/manifest.json". Tests add and remove entries while the loop reads them,
        /// hence the concurrent dictionary.
        /// </summary>
        public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
        /// <summary>Path and Range header ("" when none) of every request.</summary>
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        /// <summary>Answers a request itself when it returns true.</summary>
        public Func<HttpListenerContext, bool> Handler;
        public readonly string Url;

        public TestServer()
        {
            // Binding port 0 lets the system pick a free port. The port is read and released so
            // HttpListener can take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // The loop runs in the background for the server's lifetime, and the constructor
            // returns once listening.
            Task.Run(Loop);
        }

        private async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                // GetContextAsync throws once the listener is stopped, which ends the loop.
                try { c = await listener.GetContextAsync(); }
                catch { return; }
                // Errors while serving are swallowed and the response is closed regardless, so one
                // bad request neither stops the loop nor leaves the client waiting.
                try { Serve(c); } catch { }
                try { c.Response.Close(); } catch { }
            }
        }

        private void Serve(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath.TrimStart('/');
            string range = c.Request.Headers["Range"] ?? "";
            // Logged before Handler runs, so requests that Handler answers are recorded too.
            Requests.Enqueue(path + (range.Length > 0 ? " " + range : ""));
            if (Handler != null && Handler(c)) return;
            byte[] data;
            if (!Files.TryGetValue(path, out data)) { c.Response.StatusCode = 404; return; }
            long from = 0;
            if (range.StartsWith("bytes="))
            {
                // Only the open-ended form "bytes=N-" is read. For 5000 bytes and "bytes=1000-",
                // from is 1000, the status is 206, Content-Range is "bytes 1000-4999/5000", and
                // 4000 bytes are sent.
                from = long.Parse(range.Substring(6).TrimEnd('-'));
                // A start at or past the end gets 416 and no body.
                if (from >= data.Length) { c.Response.StatusCode = 416; return; }
                c.Response.StatusCode = 206;
                c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length);
            }
            c.Response.ContentLength64 = data.Length - from;
            c.Response.OutputStream.Write(data, (int)from, (int)(data.Length - from));
        }

        /// <summary>
        /// Writes a UTF-8 body with the given status. The loop closes the response after Handler
        /// returns true.
        /// </summary>
        public static void Reply(HttpListenerContext c, int status, string body)
        {
            byte[] b = Encoding.UTF8.GetBytes(body);
            c.Response.StatusCode = status;
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
        }

        /// <summary>
        /// Publishes a version as the real server does: every chunk's gzip blob at Pack.BlobPath
        /// and the manifest at versions/VERSION/manifest.json.
        /// </summary>
        public Manifest Publish(string version, IDictionary<string, byte[]> files, string exe = "M2Client.exe")
        {
            Manifest m = new Manifest { Version = version, Exe = exe };
            // One temporary path is reused for each file in turn, since Pack.ScanFile reads from
            // disk, and it is deleted at the end.
            string tmp = Path.Combine(Path.GetTempPath(), "pub-" + Guid.NewGuid().ToString("N"));
            foreach (KeyValuePair<string, byte[]> f in files)
            {
                File.WriteAllBytes(tmp, f.Value);
                RemoteFile rf = new RemoteFile { Path = f.Key, Size = f.Value.Length };
                List<ChunkRef> refs = new List<ChunkRef>();
                // ScanFile calls back once per chunk with its reference and bytes, and returns the
                // whole file's SHA-256.
                rf.Sha256 = Pack.ScanFile(tmp, refs, (r, bytes) =>
                {
                    byte[] gz = Gzip(bytes);
                    // A chunk with the same hash, in any file or version, lands on the same blob
                    // path.
                    Files[Pack.BlobPath(r.Hash)] = gz;
                    rf.Chunks.Add(new RemoteChunk { Hash = r.Hash, Size = r.Size, ZSize = gz.Length });
                }, null);
                m.Files.Add(rf);
            }
            File.Delete(tmp);
            // The manifest is written after the loop, so it lists every file with all its chunks.
            Files["versions/" + version + "/manifest.json"] = Encoding.UTF8.GetBytes(Json.Write(m.ToJson()));
            return m;
        }

        public static byte[] Gzip(byte[] plain)
        {
            MemoryStream ms = new MemoryStream();
            // The GZipStream is disposed before ToArray so the gzip trailer is flushed into ms.
            using (GZipStream z = new GZipStream(ms, CompressionMode.Compress)) z.Write(plain, 0, plain.Length);
            return ms.ToArray();
        }

        public void Dispose()
        {
            // Errors on shutdown are ignored. Stopping makes the pending GetContextAsync throw, so
            // Loop returns.
            try { listener.Stop(); listener.Close(); } catch { }
        }
    }

    /// <summary>A fresh folder under the temporary folder, removed afterwards.</summary>
    public sealed class TempDir : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "m2t-" + Guid.NewGuid().ToString("N"));
        public TempDir() { Directory.CreateDirectory(Path); }
        /// <summary>
        /// Only joins the paths; nothing is created.
        /// </summary>
        public string this[string rel] { get { return System.IO.Path.Combine(Path, rel); } }
        /// <summary>
        /// Deletes recursively. A failure leaves the folder behind without failing the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
    }
}
