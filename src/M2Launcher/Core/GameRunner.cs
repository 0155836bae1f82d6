// PLACEHOLDER: to be filled in (issue "First build (3/5)").
using System;
using System.Diagnostics;

namespace M2Launcher.Core
{
    public static class GameRunner
    {
        public static string LogsDir { get { throw new NotImplementedException(); } }
        public static Process Launch(LauncherConfig cfg, Manifest installed, string host) { throw new NotImplementedException(); }
        public static int RunningCount(LauncherConfig cfg, Manifest installed) { throw new NotImplementedException(); }
        public static bool IsRunning(LauncherConfig cfg) { throw new NotImplementedException(); }
    }
}
