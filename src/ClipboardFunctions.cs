/*
 * Declares Win32 clipboard functions from user32.dll for platform invoke, so managed code can
 * open, empty, read, write, query and close the system clipboard directly. ImageRegion calls
 * OpenClipboard, IsClipboardFormatAvailable, GetClipboardData and CloseClipboard, in that order,
 * on a worker thread to take a metafile handle from the clipboard.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ImageEdit
{
    public class ClipboardFunctions
    {
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        public static extern bool OpenClipboard(IntPtr hWnd);
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        public static extern bool EmptyClipboard();
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetClipboardData(int uFormat, IntPtr hWnd);
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        public static extern bool CloseClipboard();
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr GetClipboardData(int uFormat);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern short IsClipboardFormatAvailable(int uFormat);
    }
}
