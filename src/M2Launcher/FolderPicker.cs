using System;

namespace M2Launcher
{
    /// <summary>
    /// El diálogo de carpetas de WinForms, con la ventana WPF como dueña.
    /// </summary>
    public static class FolderPicker
    {
        public static string Pick(IntPtr owner, string title, string initial)
        {
            using (System.Windows.Forms.FolderBrowserDialog d = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = title,
                SelectedPath = initial,
                ShowNewFolderButton = true
            })
            {
                return d.ShowDialog(new Owner { Handle = owner }) == System.Windows.Forms.DialogResult.OK ? d.SelectedPath : null;
            }
        }

        private sealed class Owner : System.Windows.Forms.IWin32Window
        {
            public IntPtr Handle { get; set; }
        }
    }
}
