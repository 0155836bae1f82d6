// PLACEHOLDER: to be filled in (issue "First build (3/5)").
using System;

namespace M2Launcher.Core
{
    public static class Installer
    {
        public static string Install(string dir, string updateUrl, string token, bool desktopShortcut, bool startMenuShortcut) { throw new NotImplementedException(); }
        public static void Uninstall(LauncherConfig cfg, bool removeUserData) { throw new NotImplementedException(); }
    }
}
