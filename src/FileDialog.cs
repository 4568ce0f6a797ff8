/*
 * Shows the Windows open-file dialog, owned by the active window, and returns the picked image
 * path, or null when the user cancels.
 */
using System;
using System.Runtime.InteropServices;

namespace LanleLin;

// Windows open-file dialog for picking a photo; the path buffer is allocated manually
internal static class FileDialog
{
    [DllImport("comdlg32.dll", EntryPoint = "GetOpenFileNameW", CharSet = CharSet.Unicode)]
    private static extern bool GetOpenFileName([In, Out] OpenFileName dialog);

    [DllImport("user32.dll")]
    private static extern IntPtr GetActiveWindow();

    /// <summary>
    /// Fields must stay in this order and type: the class is marshaled sequentially onto the native
    /// OPENFILENAMEW layout, and size tells the dialog which layout it received.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class OpenFileName
    {
        public int size;
        public IntPtr owner, instance;
        public string filter, customFilter;
        public int maxCustomFilter, filterIndex;
        public IntPtr file;
        public int maxFile;
        public IntPtr fileTitle;
        public int maxFileTitle;
        public string initialDir, title;
        public int flags;
        public short fileOffset, fileExtension;
        public string defaultExtension;
        public IntPtr data, hook, templateName, reserved;
        public int reservedValue, flagsEx;
    }

    internal static string OpenImage()
    {
        // 64 KB holds 32768 UTF-16 characters, which matches the maxFile value given below.
        IntPtr buffer = Marshal.AllocHGlobal(64 * 1024);
        try
        {
            // A leading null character makes the dialog open with an empty file name box.
            Marshal.WriteInt16(buffer, 0);
            const int pathnameMustExist = 0x00000800, fileMustExist = 0x00001000, hideReadOnly = 0x00000004,
                noChangeDir = 0x00000008, explorer = 0x00080000;
            OpenFileName dialog = new OpenFileName
            {
                size = Marshal.SizeOf(typeof(OpenFileName)),
                owner = GetActiveWindow(),
                filter = "Images (*.png;*.jpg;*.jpeg)\0*.png;*.jpg;*.jpeg\0\0",
                file = buffer,
                maxFile = 32768,
                title = "Import photo",
                flags = pathnameMustExist | fileMustExist | hideReadOnly | noChangeDir | explorer,
            };
            // On success the buffer holds the full path as a null-terminated string, which becomes
            // a managed string before finally frees the buffer.
            return GetOpenFileName(dialog) ? Marshal.PtrToStringUni(buffer) : null;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
