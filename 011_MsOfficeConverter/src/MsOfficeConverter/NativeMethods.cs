/*
 * Win32 P/Invoke declarations for working with the clipboard (opening, closing, emptying,
 * enumerating formats, reading data and format names), deleting GDI objects and sizing global
 * memory blocks.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MsOfficeConverter
{
    static class NativeMethods
    {
        /// <summary>
        /// SetLastError = true lets callers read Marshal.GetLastWin32Error after a false return.
        /// </summary>
        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CloseClipboard();

        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool EmptyClipboard();

        /// <summary>
        /// The returned handle belongs to the clipboard and stays valid only while the clipboard is
        /// open.
        /// </summary>
        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr GetClipboardData(uint uFormat);

        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool IsClipboardFormatAvailable(uint format);

        /// <summary>
        /// Pass 0 to get the first format and each returned value to get the next; 0 ends the list
        /// or signals an error, and the clipboard must be open.
        /// </summary>
        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint EnumClipboardFormats(uint format);

        /// <summary>
        /// With no CharSet the ANSI variant is bound; the StringBuilder needs room for cchMaxCount
        /// characters, and the result is the number copied, 0 on failure.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetClipboardFormatName(uint format, [Out] StringBuilder lpszFormatName, int cchMaxCount);

        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Returns the block size in bytes, which can exceed the size requested; 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint GlobalSize(IntPtr hMem);
    }
}
