using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace M2Launcher.Core
{
    /// <summary>
    /// Firma de latest.json: claves RSA públicas en XML de .NET, embebidas solo cuando firma.xml
    /// (principal) y firma-respaldo.xml (respaldo) están junto al csproj.
    /// </summary>
    public static class Signature
    {
        /// <summary>[0] la principal, [1] la de respaldo; null la que no viene embebida.</summary>
        internal static string[] Keys = { Resource("M2Launcher.firma.xml"), Resource("M2Launcher.firma-respaldo.xml") };

        /// <summary>Con la clave principal embebida, latest.json tiene que venir firmado.</summary>
        public static bool Required { get { return Keys[0] != null; } }

        /// <summary>"principal" o "respaldo": la clave que verificó la última firma.</summary>
        public static string LastKey { get; private set; }

        /// <summary>sig: base64 de una firma PKCS#1 v1.5 SHA-256 de data. Prueba la principal y luego la de respaldo.</summary>
        internal static bool Verify(byte[] data, byte[] sig)
        {
            byte[] bytes;
            try { bytes = Convert.FromBase64String(Encoding.ASCII.GetString(sig).Trim()); }
            catch (FormatException) { return false; }
            for (int i = 0; i < Keys.Length; i++)
            {
                if (Keys[i] == null) continue;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                using (SHA256 sha = SHA256.Create())
                {
                    rsa.FromXmlString(Keys[i]);
                    if (rsa.VerifyData(data, sha, bytes))
                    {
                        LastKey = i == 0 ? "principal" : "respaldo";
                        return true;
                    }
                }
            }
            return false;
        }

        private static string Resource(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) return null;
                using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
            }
        }
    }
}
