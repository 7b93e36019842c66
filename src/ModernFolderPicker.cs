using System;
using System.Windows.Forms;

// Shows a modal folder dialog owned by the given window; returns the chosen path, or null when cancelled.
static class ModernFolderPicker
{
    public static string Show(IntPtr owner, string title)
    {
        using (var dialog = new FolderBrowserDialog { Description = title })
            return dialog.ShowDialog(Control.FromHandle(owner)) == DialogResult.OK ? dialog.SelectedPath : null;
    }
}
