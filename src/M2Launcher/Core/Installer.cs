/*
 * Sets up the launcher in a chosen folder and removes it again. Install copies the running
 * executable there, merges the update address and token into launcher.json, and then tries to make
 * the shortcuts; a shortcut failure is only logged. Uninstall deletes the folders and files named
 * in the configuration, plus both shortcuts, and lets any IO error escape. When the running
 * launcher sits inside the install folder, the final folder removal is handed to a delayed
 * cmd.exe. Shortcuts are written through the shell's COM link object, and both creation and
 * deletion look for the same file name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace M2Launcher.Core
{
    /// <summary>
    /// Primera instalación (launcher + launcher.json + accesos directos) y desinstalación.
    /// </summary>
    public static class Installer
    {
        /// <summary>
        /// Creation and deletion both use this name, so Uninstall only finds shortcuts that carry
        /// exactly this file name.
        /// </summary>
        private const string ShortcutName = AppInfo.ProductName + ".lnk";

        /// <summary>Devuelve la ruta del launcher dentro de dir.</summary>
        public static string Install(string dir, string updateUrl, string token, bool desktopShortcut, bool startMenuShortcut)
        {
            // Made absolute first, so the comparison with the running executable and the returned
            // path do not depend on the current directory.
            dir = Path.GetFullPath(dir);
            Directory.CreateDirectory(dir);
            string launcher = Path.Combine(dir, AppInfo.LauncherExeName);
            string self = AppInfo.ExePath;
            // The copy is skipped when the launcher already runs from the target, since copying a
            // file onto itself would fail. Otherwise an older copy is overwritten. The comparison
            // ignores case, as Windows paths do.
            if (!string.Equals(launcher, Path.GetFullPath(self), StringComparison.OrdinalIgnoreCase))
                File.Copy(self, launcher, true);

            // Loading before saving keeps any settings already in the folder. Blank arguments
            // leave the stored address and token untouched, so a reinstall without them keeps the
            // old values.
            LauncherConfig cfg = LauncherConfig.Load(dir);
            if (!string.IsNullOrWhiteSpace(updateUrl)) cfg.UpdateUrl = Net.NormalizeBase(updateUrl);
            if (!string.IsNullOrWhiteSpace(token)) cfg.Token = token;
            cfg.Save();

            // Each shortcut is attempted on its own; a failure is logged by TryShortcut and never
            // stops the install.
            if (desktopShortcut) TryShortcut(Environment.SpecialFolder.DesktopDirectory, launcher);
            if (startMenuShortcut) TryShortcut(Environment.SpecialFolder.Programs, launcher);
            return launcher;
        }

        /// <summary>
        /// Borra el juego, su estado, launcher.json y los accesos directos; con removeUserData
        /// también %LOCALAPPDATA%\M2Client. Los fallos salen como excepciones.
        /// </summary>
        public static void Uninstall(LauncherConfig cfg, bool removeUserData)
        {
            // The steps run in this order and the first exception stops the rest, so a failure can
            // leave later items in place.
            DeleteDir(cfg.GameDir);
            DeleteDir(cfg.StateDir);
            if (File.Exists(cfg.FilePath)) File.Delete(cfg.FilePath);
            DeleteShortcut(Environment.SpecialFolder.DesktopDirectory);
            DeleteShortcut(Environment.SpecialFolder.Programs);
            if (removeUserData)
                DeleteDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.ProductName));

            // The trailing separator is removed so that appending one below gives exactly one. The
            // prefix test then matches only paths inside the folder, e.g. C:\M2\launcher.exe for
            // C:\M2 but not C:\M2b\launcher.exe.
            string dir = Path.GetFullPath(cfg.InstallDir).TrimEnd(Path.DirectorySeparatorChar);
            if (AppInfo.ExePath.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // El launcher que corre no puede borrarse a sí mismo: un cmd.exe espera a que
                // se cierre y borra la carpeta. Su carpeta de trabajo no puede ser esa.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak >nul & rmdir /s /q \"" + dir + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetTempPath()
                });
            }
        }

        private static void DeleteDir(string dir)
        {
            // Deletes recursively; a folder that does not exist is not an error.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        private static void DeleteShortcut(Environment.SpecialFolder folder)
        {
            string dir = Environment.GetFolderPath(folder);
            // GetFolderPath gives an empty string when the folder does not exist for this user,
            // and then there is nothing to delete.
            if (dir.Length == 0) return;
            string lnk = Path.Combine(dir, ShortcutName);
            if (File.Exists(lnk)) File.Delete(lnk);
        }

        private static void TryShortcut(Environment.SpecialFolder folder, string target)
        {
            string dir = Environment.GetFolderPath(folder);
            if (dir.Length == 0) { Log.Write("Sin carpeta " + folder + ": no hago el acceso directo"); return; }
            try { CreateShortcut(Path.Combine(dir, ShortcutName), target); }
            catch (Exception e) { Log.Write("No pude crear el acceso directo en " + dir + ": " + e.Message); }
        }

        // En un método aparte: si el runtime no tiene COM (Mono) falla al llamarlo, dentro del try.
        private static void CreateShortcut(string lnk, string target)
        {
            // Creating the COM class and casting it gives the shell link. Target and working
            // directory point at the launcher and its folder, and the same object is then saved as
            // a file through IPersistFile. The reference is released in finally even when saving
            // throws.
            IShellLinkW link = (IShellLinkW)new ShellLink();
            try
            {
                link.SetPath(target);
                link.SetWorkingDirectory(Path.GetDirectoryName(target));
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, true);
            }
            finally { Marshal.ReleaseComObject(link); }
        }

        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink { }

        /// <summary>
        /// Declared as IUnknown-based, so methods map to vtable slots by position. The order here
        /// must match the native interface even for members never called, with SetPath last.
        /// </summary>
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, int fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
            void Resolve(IntPtr hwnd, int fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }
    }
}
