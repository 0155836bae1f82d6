using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace M2Launcher.Core
{
    /// <summary>El launcher se reemplaza a sí mismo con el que publica el canal.</summary>
    public static class SelfUpdate
    {
        public static bool IsNewer(Channel channel)
        {
            return channel.Launcher != null && AppInfo.CompareVersions(channel.Launcher.Version, AppInfo.Version) > 0;
        }

        /// <summary>
        /// Baja el launcher nuevo junto al exe como .new, lo comprueba, deja el que corre como .old,
        /// pone el nuevo en su lugar y lo arranca. true si lo arrancó (hay que cerrar este).
        /// </summary>
        public static async Task<bool> ApplyAsync(Net net, Channel channel, string passThrough, CancellationToken ct)
        {
            if (channel.Launcher == null || string.IsNullOrWhiteSpace(channel.Launcher.Path)) return false;
            string exe = AppInfo.ExePath;
            string fresh = exe + ".new", old = exe + ".old";
            byte[] data = await RemoteReader.GetAsync(net, channel.Launcher.Path, false, RemoteReader.LongLimit, ct).ConfigureAwait(false);
            File.WriteAllBytes(fresh, data);
            if (Hashing.Sha256File(fresh) != channel.Launcher.Sha256)
            {
                File.Delete(fresh);
                throw new InvalidDataException(Loc.T("El launcher nuevo no coincide con su SHA-256: no lo instalo."));
            }
            // Windows deja renombrar un exe que está corriendo, no borrarlo ni escribirlo.
            if (File.Exists(old)) File.Delete(old);
            File.Move(exe, old);
            File.Move(fresh, exe);
            Process.Start(new ProcessStartInfo(exe, passThrough ?? "") { UseShellExecute = false, WorkingDirectory = AppInfo.ExeDir });
            return true;
        }
    }
}
