/*
 * Runs a proof-of-work registration kept wholly in memory. GET reto issues a random 32-hex-digit
 * id that expires after five minutes. POST cuenta removes that id on every attempt, so each retry
 * needs a new GET. It then requires SHA-256 of id:nonce to begin with 14 zero bits, checks the
 * fields, and claims the invite and user name under the same gate lock that guards the challenge
 * table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace UpdateServer
{
    /// <summary>
    /// The registration service's stand-in: GET reto gives {"id","bits"}; POST cuenta checks the
    /// id, the proof of work, the fields, the invite and the user, and keeps the account in memory.
    /// </summary>
    public sealed class Registration
    {
        private const int Bits = 14;
        private static readonly TimeSpan Life = TimeSpan.FromMinutes(5);

        private readonly object gate = new object();
        private readonly Dictionary<string, DateTime> challenges = new Dictionary<string, DateTime>();
        private readonly HashSet<string> invites = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> users = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Registration(IEnumerable<string> inviteLines)
        {
            foreach (string line in inviteLines)
                if (line.Trim().Length > 0) invites.Add(line.Trim());
        }

        public int InviteCount { get { return invites.Count; } }

        /// <summary>Answers registro/&lt;rest&gt;; returns the status sent.</summary>
        public int Handle(HttpListenerContext c, string rest)
        {
            if (rest == "reto" && c.Request.HttpMethod == "GET")
            {
                string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                lock (gate)
                {
                    DateTime now = DateTime.UtcNow;
                    foreach (string old in challenges.Where(p => p.Value < now).Select(p => p.Key).ToList())
                        challenges.Remove(old);
                    challenges[id] = now + Life;
                }
                return Program.Reply(c, 200, new Dictionary<string, object> { {"id", id}, {"bits", Bits} });
            }
            if (rest == "cuenta" && c.Request.HttpMethod == "POST")
            {
                string body;
                using (StreamReader r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                string error = Create(body);
                if (error != null) Console.WriteLine("Registro rechazado: " + error);
                return error == null
                    ? Program.Reply(c, 200, new Dictionary<string, object> { {"ok", true} })
                    : Program.Reply(c, 400, new Dictionary<string, object> { {"ok", false}, {"error", error} });
            }
            return Program.Reply(c, 404, null);
        }

        /// <summary>null when the account was created, else the error code.</summary>
        private string Create(string body)
        {
            JsonElement doc;
            try
            {
                using (JsonDocument d = JsonDocument.Parse(body)) doc = d.RootElement.Clone();
            }
            catch (JsonException) { return "invalid"; }
            if (doc.ValueKind != JsonValueKind.Object) return "invalid";

            string id = Str(doc, "id");
            lock (gate)
            {
                DateTime until;
                bool known = challenges.TryGetValue(id, out until);
                challenges.Remove(id);
                if (!known || until < DateTime.UtcNow) return "expired";
            }

            JsonElement n;
            string nonce = !doc.TryGetProperty("nonce", out n) ? ""
                : n.ValueKind == JsonValueKind.String ? n.GetString()
                : n.ValueKind == JsonValueKind.Number ? n.GetRawText() : "";
            if (nonce.Length == 0 || !Proof(id, nonce)) return "invalid";

            string invite = Str(doc, "invite"), user = Str(doc, "user"), pass = Str(doc, "password");
            string email = Str(doc, "email"), lang = Str(doc, "lang");
            if (!Regex.IsMatch(invite, "^[A-Za-z0-9]{4}-[A-Za-z0-9]{4}$") ||
                user.Length < 4 || user.Length > 16 || !user.All(char.IsLetterOrDigit) ||
                pass.Length < 8 || pass.Length > 16 || pass.Any(ch => char.IsWhiteSpace(ch) || ch == '"' || ch == '\'') ||
                (email.Trim().Length > 0 && !Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$")))
                return "invalid";

            lock (gate)
            {
                if (!invites.Contains(invite)) return "invite_unknown";
                if (used.Contains(invite)) return "invite_used";
                if (users.Contains(user)) return "user_taken";
                used.Add(invite);
                users.Add(user);
            }
            Console.WriteLine("Cuenta creada: usuario " + user + ", correo " + (email.Trim().Length > 0 ? email.Trim() : "(ninguno)") +
                              ", invitación " + invite + ", idioma " + lang);
            return null;
        }

        /// <summary>SHA-256 of id + ":" + nonce (UTF-8) starts with Bits zero bits.</summary>
        private static bool Proof(string id, string nonce)
        {
            byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(id + ":" + nonce));
            for (int i = 0; i < Bits; i++)
                if ((h[i / 8] & (0x80 >> (i % 8))) != 0) return false;
            return true;
        }

        private static string Str(JsonElement doc, string name)
        {
            JsonElement v;
            return doc.TryGetProperty(name, out v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
        }
    }
}
