/*
 * Creates game accounts through the registration server in three steps: fetch a challenge, solve
 * its proof of work, then post the account data. Validate checks the form locally and returns the
 * first problem found; CreateAsync does not repeat these checks. CreateAsync reports progress
 * texts, runs the hash search off the calling thread and turns malformed replies into
 * InvalidDataException. A refusal by the server comes back as an error code, which ErrorText maps
 * to a message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace M2Launcher.Core
{
    public sealed class RegistroResult { public bool Ok; public string Error; }

    /// <summary>
    /// Alta de cuentas: pide un reto al servidor de registro, resuelve la prueba de trabajo
    /// y manda los datos. Los textos que devuelve son claves de Loc.
    /// </summary>
    public static class Registro
    {
        /// <summary>
        /// \A and \z anchor the whole string, so a trailing newline cannot slip through as it could
        /// with $. A valid invite looks like AB12-CD34.
        /// </summary>
        private static readonly Regex Invite = new Regex(@"\A[A-Za-z0-9]{4}-[A-Za-z0-9]{4}\z");
        /// <summary>
        /// Only ASCII letters and digits, 4 to 16 of them.
        /// </summary>
        private static readonly Regex User = new Regex(@"\A[A-Za-z0-9]{4,16}\z");
        private static readonly Regex Email = new Regex(@"\A[^@\s]+@[^@\s]+\.[^@\s]+\z");

        /// <summary>null, o el texto del primer problema.</summary>
        public static string Validate(string invite, string user, string pass, string pass2, string email)
        {
            if (!Invite.IsMatch(invite)) return "Escribe tu código de invitación (XXXX-XXXX).";
            if (!User.IsMatch(user)) return "El usuario debe tener de 4 a 16 letras o números, sin espacios.";
            // Length counts UTF-16 units; spaces and both kinds of quote are refused.
            if (pass.Length < 8 || pass.Length > 16 || pass.IndexOfAny(new[] { ' ', '"', '\'' }) >= 0)
                return "La contraseña debe tener de 8 a 16 caracteres, sin espacios ni comillas.";
            if (pass2 != pass) return "Las contraseñas no coinciden.";
            // The email is optional: a blank one skips the check.
            if (!string.IsNullOrWhiteSpace(email) && !Email.IsMatch(email)) return "El correo no parece válido.";
            return null;
        }

        public static async Task<RegistroResult> CreateAsync(Net net, string registerUrl, string invite, string user,
            string pass, string email, string lang, IProgress<string> progress, CancellationToken ct)
        {
            if (progress != null) progress.Report("Preparando el registro…");
            object reto;
            // registerUrl is joined by plain concatenation, so it must end where "reto" can
            // directly follow, e.g. with a slash.
            using (HttpResponseMessage resp = await net.Http.GetAsync(registerUrl + "reto", ct).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                reto = Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            string id = Json.Str(reto, "id", null);
            long bits = Json.Long(reto, "bits", -1);
            // A missing "bits" field gives -1. Values above 256 would make LeadingZeros read past
            // the 32-byte digest, so both cases are refused.
            if (id == null || bits < 0 || bits > 256) throw new InvalidDataException("reto de registro no válido");

            if (progress != null) progress.Report("Comprobando que no eres un bot (unos segundos)…");
            // The search is CPU-bound and can take seconds, so it runs on the thread pool;
            // cancellation reaches it through ct.
            long nonce = await Task.Run(() => Solve(id, (int)bits, ct), ct).ConfigureAwait(false);

            if (progress != null) progress.Report("Creando la cuenta…");
            Dictionary<string, object> body = new Dictionary<string, object>
            {
                {"id", id},
                // El nonce va como texto decimal: no depende de cómo lea números el servidor.
                {"nonce", nonce.ToString(CultureInfo.InvariantCulture)},
                {"invite", invite},
                {"user", user},
                {"password", pass},
                {"email", email},
                {"lang", lang},
            };
            object reply;
            using (StringContent content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage resp = await net.Http.PostAsync(registerUrl + "cuenta", content, ct).ConfigureAwait(false))
                // La respuesta se lee sea cual sea el código HTTP: las negativas también traen JSON.
                reply = Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));

            // A reply without a boolean "ok", or a refusal without an error code, is treated as
            // malformed rather than as a refusal.
            object ok = Json.Field(reply, "ok");
            if (!(ok is bool))
                throw new InvalidDataException("respuesta de registro no válida");
            if ((bool)ok) return new RegistroResult { Ok = true };
            string code = Json.Str(reply, "error", null);
            if (code == null) throw new InvalidDataException("respuesta de registro no válida");
            return new RegistroResult { Error = code };
        }

        public static string ErrorText(string code)
        {
            switch (code)
            {
                case "invite_unknown": return "Ese código de invitación no existe. Revísalo.";
                case "invite_used": return "Ese código de invitación ya se usó.";
                case "user_taken": return "Ese usuario ya existe: elige otro.";
                case "user_forbidden": return "Ese usuario no está permitido: elige otro.";
                case "ip_limit": return "Ya se crearon varias cuentas desde tu conexión hoy. Prueba mañana.";
                case "busy": return "Hay demasiados registros ahora mismo. Prueba en un rato.";
                case "expired": return "La comprobación caducó: vuelve a intentarlo.";
                case "closed": return "El registro no está disponible ahora mismo.";
                // Unknown codes fall back to a generic message.
                default: return "Datos no válidos.";
            }
        }

        private static object Parse(string text)
        {
            // Turns bad JSON into the same exception type as other malformed replies.
            try { return Json.Parse(text); }
            catch (FormatException) { throw new InvalidDataException("respuesta de registro no válida"); }
        }

        /// <summary>El menor nonce (0, 1, 2…) con SHA-256(id:nonce) empezando por bits ceros.</summary>
        private static long Solve(string id, int bits, CancellationToken ct)
        {
            // One hasher is reused for every attempt. The expected number of tries is about
            // 2^bits, doubling with each extra bit; with bits 0 the answer is nonce 0.
            using (SHA256 sha = M2Pack.Pack.NewSha256())
            {
                for (long n = 0; ; n++)
                {
                    // Checking the token every 1024 attempts keeps cancellation quick without
                    // paying for a check on each hash.
                    if ((n & 1023) == 0) ct.ThrowIfCancellationRequested();
                    // The hashed text is the id, a colon and the decimal nonce, e.g. "abc:17" for
                    // id abc and nonce 17.
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(id + ":" + n.ToString(CultureInfo.InvariantCulture)));
                    if (LeadingZeros(h, bits)) return n;
                }
            }
        }

        private static bool LeadingZeros(byte[] h, int bits)
        {
            for (int i = 0; i < bits; i++)
                if ((h[i >> 3] & (0x80 >> (i & 7))) != 0) return false;
            return true;
        }
    }
}
