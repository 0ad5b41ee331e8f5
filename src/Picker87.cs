/*
 * Folder picker: on Windows the shell's IFileOpenDialog in folder mode (FOS_PICKFOLDERS), which
 * starts in the given folder; elsewhere the WinForms FolderBrowserDialog. Returns the chosen file
 * system path, or null when the user cancels.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public static class Picker87 {
    /// <summary>
    /// The shell's file open dialog coclass; creating it yields the COM object that is cast to
    /// IFileDialog.
    /// </summary>
    [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")] private class FileOpenDialog { }
    /// <summary>
    /// COM interop maps these methods to vtable slots in declaration order, so the order must not
    /// change; declaring through GetResult covers every slot this class calls.
    /// </summary>
    [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialog {
        /// <summary>
        /// PreserveSig keeps the HRESULT as a return value, so a cancel comes back as a code
        /// instead of an exception.
        /// </summary>
        [PreserveSig] int Show(IntPtr owner);
        void SetFileTypes(uint count, IntPtr specs); void SetFileTypeIndex(uint index); void GetFileTypeIndex(out uint index);
        void Advise(IntPtr events, out uint cookie); void Unadvise(uint cookie);
        void SetOptions(uint options); void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem item); void SetFolder(IShellItem item); void GetFolder(out IShellItem item); void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name); void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title); void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string text); void GetResult(out IShellItem item);
    }
    /// <summary>
    /// Only the first three IShellItem slots are declared; GetDisplayName is the last one used.
    /// </summary>
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem {
        void BindToHandler(IntPtr context, ref Guid handler, ref Guid riid, out IntPtr result); void GetParent(out IShellItem parent);
        void GetDisplayName(uint type, [MarshalAs(UnmanagedType.LPWStr)] out string name);
    }
    /// <summary>
    /// PreserveSig=false turns a failing HRESULT, such as a path that cannot be parsed, into an
    /// exception.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, IntPtr context, ref Guid riid, out IShellItem item);
    /// <summary>
    /// FOS_PICKFOLDERS, FOS_FORCEFILESYSTEM and FOS_NOCHANGEDIR, SIGDN_FILESYSPATH, and
    /// HRESULT_FROM_WIN32(ERROR_CANCELLED).
    /// </summary>
    private const uint PickFolders = 0x20, ForceFileSystem = 0x40, NoChangeDirectory = 0x8; private const uint FileSystemPath = 0x80058000; private const int Cancelled = unchecked((int)0x800704C7);
    public static string PickFolder(IntPtr owner, string title, string initial) {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = title, ShowNewFolderButton = false }) {
                // A missing or empty initial folder leaves the dialog at its default start.
                if (!string.IsNullOrEmpty(initial) && Directory.Exists(initial)) dialog.SelectedPath = initial;
                return dialog.ShowDialog(Control.FromHandle(owner)) == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
        IFileDialog picker = (IFileDialog)new FileOpenDialog();
        // The finally releases the dialog whether it returns or throws.
        try {
            // The new flags are ORed into the dialog's current options, so its defaults stay.
            uint options; picker.GetOptions(out options); picker.SetOptions(options | PickFolders | ForceFileSystem | NoChangeDirectory); picker.SetTitle(title);
            // SetFolder, unlike SetDefaultFolder, opens in this folder even when the shell
            // remembers another one.
            if (!string.IsNullOrEmpty(initial) && Directory.Exists(initial)) { Guid shellItem = typeof(IShellItem).GUID; IShellItem folder; SHCreateItemFromParsingName(initial, IntPtr.Zero, ref shellItem, out folder); picker.SetFolder(folder); }
            // A cancel returns null; any other failure throws.
            int shown = picker.Show(owner); if (shown == Cancelled) return null; Marshal.ThrowExceptionForHR(shown);
            IShellItem result; picker.GetResult(out result); string path; result.GetDisplayName(FileSystemPath, out path); return path;
        } finally { Marshal.FinalReleaseComObject(picker); }
    }
}
