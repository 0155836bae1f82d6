// PLACEHOLDER: to be filled in (issue "First build (4/5)").
using System;
using System.Threading;
using System.Threading.Tasks;

namespace M2Launcher.Core
{
    public sealed class RegistroResult { public bool Ok; public string Error; }

    public static class Registro
    {
        public static string Validate(string invite, string user, string pass, string pass2, string email) { throw new NotImplementedException(); }
        public static Task<RegistroResult> CreateAsync(Net net, string registerUrl, string invite, string user, string pass, string email, string lang, IProgress<string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        public static string ErrorText(string code) { throw new NotImplementedException(); }
    }
}
