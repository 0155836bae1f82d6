// PLACEHOLDER: to be filled in (issue "First build (3/5)").
using System;

namespace M2Launcher
{
    public static class FolderPicker
    {
        public static string Pick(IntPtr owner, string title, string initial) { throw new NotImplementedException(); }
    }
}
