// Stand-in for Vanara.PInvoke.User32 (not served by the registry): the user32.dll function that
// FileInfo and OpenWithItem call.
using System.Runtime.InteropServices;

namespace Vanara.PInvoke
{
    public static class User32
    {
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DestroyIcon(HICON hIcon);
    }
}
