/*
 * Reads what the update server publishes: the channel file latest.json, the game manifest, the
 * changelog and the news. ReadChannelAsync runs first, because the other readers take the Channel
 * it returns for their paths. Every download goes through GetAsync, which bounds the whole
 * transfer by a time limit. GetAsync turns HTTP and network failures into IOException but lets the
 * caller's own cancellation through. When Signature.Required is set, latest.json is accepted only
 * after its separate signature file checks out over the raw bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace M2Launcher.Core
{
    /// <summary>
    /// latest.json: {"game":{"version","manifest","minLauncher"},"launcher":{"version","path","sha256"},
    /// "servers":[{"name","nameEn","host"}],"message","messageEn","movedTo","register","changelog","news"}.
    /// </summary>
    public sealed class Channel
    {
        /// <summary>
        /// null when latest.json has no game object; ReadManifestAsync needs it to be set.
        /// </summary>
        public ChannelGame Game;
        /// <summary>null cuando el canal no trae launcher.</summary>
        public ChannelLauncher Launcher;
        public List<ChannelServer> Servers = new List<ChannelServer>();
        /// <summary>
        /// Each is null when its key is missing or not a string. Changelog and News are the paths
        /// that ReadChangelogAsync and ReadNewsAsync fetch.
        /// </summary>
        public string Message, MessageEn, MovedTo, Register, Changelog, News;
        /// <summary>La firma de latest.json se verificó.</summary>
        public bool Signed;
    }

    public sealed class ChannelGame { public string Version, Manifest, MinLauncher; }
    public sealed class ChannelLauncher { public string Version, Path, Sha256; }
    public sealed class ChannelServer { public string Name, NameEn, Host; }
    public sealed class ChangelogEntry { public string Version, Date, Title, Body; }
    public sealed class NewsItem { public string Title, Date, Body; }

    /// <summary>Lo que el launcher lee del servidor de actualizaciones.</summary>
    public static class RemoteReader
    {
        /// <summary>Los textos chicos (latest.json, firma, changelog, noticias) tienen que llegar en este tiempo.</summary>
        private static readonly TimeSpan ShortLimit = TimeSpan.FromSeconds(30);
        /// <summary>El manifiesto y el launcher pueden pesar megas en una conexión lenta.</summary>
        internal static readonly TimeSpan LongLimit = TimeSpan.FromMinutes(10);

        public static async Task<Channel> ReadChannelAsync(Net net, CancellationToken ct)
        {
            // The bytes are kept raw because the signature is checked over exactly what was
            // downloaded, before any parsing.
            byte[] raw = await GetAsync(net, "latest.json", false, ShortLimit, ct).ConfigureAwait(false);
            bool signed = false;
            if (Signature.Required)
            {
                // A missing signature file comes back as null rather than an IOException, so it
                // gets its own message.
                byte[] sig = await GetAsync(net, "latest.json.sig", true, ShortLimit, ct).ConfigureAwait(false);
                if (sig == null)
                    throw new InvalidDataException(Loc.T("El servidor no tiene la firma de latest.json: no confío en esta actualización."));
                if (!Signature.Verify(raw, sig))
                    throw new InvalidDataException(Loc.T("La firma de latest.json no coincide: no confío en esta actualización."));
                // Signed stays false whenever the check is not required, even if a signature file
                // exists.
                signed = true;
            }

            object doc = Json.Parse(Text(raw));
            Channel c = new Channel
            {
                Message = Json.Str(doc, "message", null),
                MessageEn = Json.Str(doc, "messageEn", null),
                MovedTo = Json.Str(doc, "movedTo", null),
                Register = Json.Str(doc, "register", null),
                Changelog = Json.Str(doc, "changelog", null),
                News = Json.Str(doc, "news", null),
                Signed = signed
            };
            object g = Json.Field(doc, "game");
            // Json.Field returns null both for an absent key and for a JSON null, so either leaves
            // Game unset.
            if (g != null)
                c.Game = new ChannelGame { Version = Json.Str(g, "version", null), Manifest = Json.Str(g, "manifest", null), MinLauncher = Json.Str(g, "minLauncher", null) };
            object l = Json.Field(doc, "launcher");
            if (l != null)
                c.Launcher = new ChannelLauncher { Version = Json.Str(l, "version", null), Path = Json.Str(l, "path", null), Sha256 = Json.Str(l, "sha256", null) };
            foreach (object s in Json.List(Json.Field(doc, "servers")))
                c.Servers.Add(new ChannelServer { Name = Json.Str(s, "name", null), NameEn = Json.Str(s, "nameEn", null), Host = Json.Str(s, "host", null) });
            return c;
        }

        public static async Task<Manifest> ReadManifestAsync(Net net, Channel channel, CancellationToken ct)
        {
            // A positive result means the required launcher is newer than this one. The check
            // comes before the manifest download, which can be large.
            if (AppInfo.CompareVersions(channel.Game.MinLauncher, AppInfo.Version) > 0)
                throw new InvalidOperationException(Loc.T("Esta version del juego necesita un launcher mas nuevo."));
            byte[] raw = await GetAsync(net, channel.Game.Manifest, false, LongLimit, ct).ConfigureAwait(false);
            return Manifest.FromJson(Json.Parse(Text(raw)));
        }

        /// <summary>En el orden del archivo (el más nuevo primero).</summary>
        public static async Task<List<ChangelogEntry>> ReadChangelogAsync(Net net, Channel channel, bool english, CancellationToken ct)
        {
            List<ChangelogEntry> r = new List<ChangelogEntry>();
            // Without a changelog path the result is an empty list and no request is made.
            if (string.IsNullOrWhiteSpace(channel.Changelog)) return r;
            byte[] raw = await GetAsync(net, channel.Changelog, false, ShortLimit, ct).ConfigureAwait(false);
            // The file is expected to be a top-level array; any other JSON gives an empty list.
            foreach (object e in Json.List(Json.Parse(Text(raw))))
                r.Add(new ChangelogEntry
                {
                    Version = Json.Str(e, "version", ""),
                    Date = Json.Str(e, "date", ""),
                    Title = Pick(e, "title", english),
                    Body = Pick(e, "body", english)
                });
            return r;
        }

        public static async Task<List<NewsItem>> ReadNewsAsync(Net net, Channel channel, bool english, CancellationToken ct)
        {
            List<NewsItem> r = new List<NewsItem>();
            if (string.IsNullOrWhiteSpace(channel.News)) return r;
            byte[] raw = await GetAsync(net, channel.News, false, ShortLimit, ct).ConfigureAwait(false);
            foreach (object n in Json.List(Json.Parse(Text(raw))))
                r.Add(new NewsItem { Title = Pick(n, "title", english), Date = Json.Str(n, "date", ""), Body = Pick(n, "body", english) });
            return r;
        }

        /// <summary>
        /// Baja un archivo entero en el tiempo dado, así un servidor que no contesta termina en
        /// error. Con missingOk, un 404 devuelve null.
        /// </summary>
        internal static async Task<byte[]> GetAsync(Net net, string path, bool missingOk, TimeSpan limit, CancellationToken ct)
        {
            string reason;
            Exception inner = null;
            try
            {
                // The linked source stops the request either on the caller's token or on the time
                // limit. Only the caller's cancellation is rethrown as such; a timeout ends as an
                // IOException.
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    timeout.CancelAfter(limit);
                    // ResponseContentRead buffers the whole body inside this call, so the time
                    // limit covers the transfer and not only the headers.
                    using (HttpResponseMessage resp = await net.Http.GetAsync(net.Url(path), HttpCompletionOption.ResponseContentRead, timeout.Token).ConfigureAwait(false))
                    {
                        // Only 404 counts as missing. Other failures, and a 404 without missingOk,
                        // become the IOException below with the status code and reason, e.g. "500
                        // Internal Server Error".
                        if (missingOk && resp.StatusCode == HttpStatusCode.NotFound) return null;
                        if (resp.IsSuccessStatusCode) return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        reason = (int)resp.StatusCode + " " + resp.ReasonPhrase;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Also the time limit: HttpClient reports it as a cancelled task.
                inner = ex;
                while (inner.InnerException != null && (inner is AggregateException || inner is HttpRequestException)) inner = inner.InnerException;
                // Unwrapping stops at the first exception that is neither an aggregate nor an HTTP
                // request error, so the message names the underlying network or timeout cause.
                reason = inner.Message;
            }
            // A bad status and a caught failure both end here; inner is null in the status case.
            throw new IOException(Loc.F("No pude bajar {0}: {1}", path, reason), inner);
        }

        /// <summary>UTF-8, sin la marca BOM si la trae (como File.ReadAllText).</summary>
        private static string Text(byte[] raw)
        {
            // StreamReader drops a leading byte order mark. Json.Parse does not treat that mark as
            // whitespace, so keeping it would make parsing fail at position 0.
            using (StreamReader r = new StreamReader(new MemoryStream(raw), Encoding.UTF8)) return r.ReadToEnd();
        }

        /// <summary>key + "En" en inglés cuando no está en blanco; si no, key.</summary>
        private static string Pick(object doc, string key, bool english)
        {
            string en = english ? Json.Str(doc, key + "En", null) : null;
            // For example, with english set and titleEn equal to "  ", the blank English text
            // falls back to title; a missing title gives an empty string.
            return !string.IsNullOrWhiteSpace(en) ? en : Json.Str(doc, key, "");
        }
    }
}
