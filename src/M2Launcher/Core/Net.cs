using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace M2Launcher.Core
{
    /// <summary>El servidor de actualizaciones: su URL base y un HttpClient que manda la clave.</summary>
    public sealed class Net : IDisposable
    {
        public string BaseUrl { get; private set; }

        /// <summary>Sin tiempo límite total: Downloader mide el de cada lectura.</summary>
        public HttpClient Http { get; private set; }

        public Net(string baseUrl, string token)
        {
            BaseUrl = NormalizeBase(baseUrl);
            Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            if (!string.IsNullOrWhiteSpace(token))
                Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
        }

        /// <summary>Sin espacios y terminada en "/"; "" si está vacía.</summary>
        public static string NormalizeBase(string url)
        {
            string u = (url ?? "").Trim();
            if (u.Length == 0) return "";
            return u.EndsWith("/") ? u : u + "/";
        }

        public void SetBase(string url)
        {
            BaseUrl = NormalizeBase(url);
        }

        /// <summary>Una ruta relativa al servidor; una URL absoluta queda como está.</summary>
        public string Url(string relative)
        {
            if (relative.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                relative.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return relative;
            return BaseUrl + relative.TrimStart('/');
        }

        public void Dispose()
        {
            Http.Dispose();
        }
    }
}
