/*
 * Checks registration: the order of Registro.Validate's field rules, and Registro.CreateAsync
 * against a local server that issues a proof-of-work challenge and checks the answer and every
 * account field. The client fetches the challenge from reg/reto, searches for a nonce whose hash
 * starts with enough zero bits, and posts the account as JSON to reg/cuenta, reporting progress
 * through IProgress. The server answers 200, 409 with an error code, or an HTML 502, so success, a
 * refusal turned into text by ErrorText, and a body that is not JSON are all covered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using M2Launcher.Core;
using Xunit;

namespace M2Launcher.Tests
{
    public class RegistroTests
    {
        /// <summary>
        /// Records progress texts. The lock keeps reports that may arrive from other threads from
        /// racing on the list.
        /// </summary>
        private sealed class Rec : IProgress<string>
        {
            public readonly List<string> Texts = new List<string>();
            public void Report(string t) { lock (Texts) Texts.Add(t); }
        }

        [Fact]
        public void Validate_ChecksEachRuleInOrder()
        {
            // ok has the XXXX-XXXX shape and user and pass are valid, so each case below breaks
            // one rule at a time.
            string ok = "Abcd-12Ef", user = "pepe99", pass = "secreto1";
            // Both the invite and the user are wrong here, yet the invite message wins: rules are
            // checked in order and the first failure is returned.
            Assert.Equal("Escribe tu código de invitación (XXXX-XXXX).", Registro.Validate("ABCD1234", "x", "", "", ""));
            Assert.Equal("Escribe tu código de invitación (XXXX-XXXX).", Registro.Validate("ABC-12345", user, pass, pass, ""));
            Assert.Equal("El usuario debe tener de 4 a 16 letras o números, sin espacios.", Registro.Validate(ok, "pep", pass, pass, ""));
            Assert.Equal("El usuario debe tener de 4 a 16 letras o números, sin espacios.", Registro.Validate(ok, "pepe 99", pass, pass, ""));
            // Seventeen letters is one over the limit; sixteen passes further down.
            Assert.Equal("El usuario debe tener de 4 a 16 letras o números, sin espacios.", Registro.Validate(ok, new string('a', 17), pass, pass, ""));
            // Seven characters, seventeen, a space, a double quote and a single quote each break
            // the password rule.
            foreach (string bad in new[] { "corta12", new string('x', 17), "con espacio", "con\"comilla", "con'comilla" })
                Assert.Equal("La contraseña debe tener de 8 a 16 caracteres, sin espacios ni comillas.", Registro.Validate(ok, user, bad, bad, ""));
            // The mismatch is reported even though "nope" is not a valid email, so the
            // confirmation is checked before the email.
            Assert.Equal("Las contraseñas no coinciden.", Registro.Validate(ok, user, pass, "secreto2", "nope"));
            Assert.Equal("El correo no parece válido.", Registro.Validate(ok, user, pass, pass, "a@b"));
            Assert.Equal("El correo no parece válido.", Registro.Validate(ok, user, pass, pass, "a b@c.d"));
            // Both upper bounds pass, and an email of only spaces counts as none given.
            Assert.Null(Registro.Validate(ok, new string('a', 16), new string('x', 16), new string('x', 16), "  "));
            Assert.Null(Registro.Validate(ok, user, pass, pass, "a@b.c"));
        }

        /// <summary>
        /// True when the first bits bits of SHA-256 over "id:nonce" are all zero, most significant
        /// bit first. For 12 bits that means h[0] == 0 and the top four bits of h[1] clear; for
        /// example, i = 9 tests h[1] &amp; 0x40.
        /// </summary>
        private static bool Proof(string id, string nonce, int bits)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The id contains ñ, so client and server must hash the same UTF-8 bytes.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(id + ":" + nonce));
                for (int i = 0; i < bits; i++)
                    if ((h[i / 8] & (0x80 >> (i % 8))) != 0) return false;
                return true;
            }
        }

        // El servidor de registro: da un reto de 12 bits y revisa la prueba y los campos.
        private static TestServer Server()
        {
            TestServer s = new TestServer();
            s.Handler = c =>
            {
                string path = c.Request.Url.AbsolutePath;
                // The challenge is answered for any method. With 12 bits, about one nonce in 4096
                // passes.
                if (path == "/reg/reto") { TestServer.Reply(c, 200, "{\"id\":\"r-ñ1\",\"bits\":12}"); return true; }
                // Other paths return false, so Serve falls through to Files and answers 404.
                if (path != "/reg/cuenta" || c.Request.HttpMethod != "POST") return false;
                string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
                object d = Json.Parse(body);
                string nonce = Json.Str(d, "nonce", "");
                bool least = true;
                // least stays true only if no smaller nonce passes, so the client must search
                // upward from 0 and send the first hit. int.Parse also requires a decimal nonce.
                for (int m = 0; m < int.Parse(nonce); m++) least &= !Proof("r-ñ1", m.ToString(), 12);
                // Once the proof and fields are right, the username picks the outcome: "tomado"
                // gets a refusal code and "roto" gets a non-JSON gateway page.
                string user = Json.Str(d, "user", "");
                // Any wrong id, proof, order, content type or field gives 400, so a 200 in the
                // success test proves every field was sent as expected.
                if (Json.Str(d, "id", "") != "r-ñ1" || !Proof("r-ñ1", nonce, 12) || !least ||
                    !c.Request.ContentType.StartsWith("application/json") ||
                    Json.Str(d, "invite", "") != "AB12-CD34" || Json.Str(d, "password", "") != "secreto1" ||
                    Json.Str(d, "email", "") != "a@b.c" || Json.Str(d, "lang", "") != "es")
                    TestServer.Reply(c, 400, "{\"ok\":false,\"error\":\"bad\"}");
                else if (user == "tomado") TestServer.Reply(c, 409, "{\"ok\":false,\"error\":\"user_taken\"}");
                else if (user == "roto") TestServer.Reply(c, 502, "<html>Bad Gateway</html>");
                else TestServer.Reply(c, 200, "{\"ok\":true}");
                return true;
            };
            return s;
        }

        private static async Task<RegistroResult> Create(TestServer s, string user, IProgress<string> p = null)
        {
            // Net gets the server root and a null token. The registration base is reg/ beneath it,
            // so requests go to /reg/reto and /reg/cuenta.
            using (Net net = new Net(s.Url, null))
                return await Registro.CreateAsync(net, s.Url + "reg/", "AB12-CD34", user, "secreto1", "a@b.c", "es", p, CancellationToken.None);
        }

        [Fact]
        public async Task CreateAsync_SolvesProofAndCreatesAccount()
        {
            using (TestServer s = Server())
            {
                Rec p = new Rec();
                RegistroResult r = await Create(s, "pepe99", p);
                Assert.True(r.Ok, r.Error);
                // The three progress texts arrive in order: preparing, solving the proof, creating
                // the account.
                Assert.Equal(new[] { "Preparando el registro…", "Comprobando que no eres un bot (unos segundos)…", "Creando la cuenta…" }, p.Texts);
            }
        }

        [Fact]
        public async Task CreateAsync_RefusalGivesCode_GarbageThrows()
        {
            using (TestServer s = Server())
            {
                RegistroResult r = await Create(s, "tomado");
                Assert.False(r.Ok);
                // A refusal returns a result carrying the server's error code in Error. ErrorText
                // turns known codes into text and any unknown code into the generic message.
                Assert.Equal("Ese usuario ya existe: elige otro.", Registro.ErrorText(r.Error));
                Assert.Equal("Datos no válidos.", Registro.ErrorText("otra_cosa"));
                // An HTML body is not read as a refusal: CreateAsync throws InvalidDataException
                // instead.
                await Assert.ThrowsAsync<InvalidDataException>(() => Create(s, "roto"));
            }
        }
    }
}
