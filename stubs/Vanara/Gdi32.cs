// Stand-in for Vanara.PInvoke.Gdi32 (not served by the registry): the owned bitmap handle that
// IShellItemImageFactory.GetImage hands back, freed with DeleteObject.
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Vanara.PInvoke
{
    public static class Gdi32
    {
        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteObject(IntPtr hObject);

        public class SafeHBITMAP : SafeHandleZeroOrMinusOneIsInvalid
        {
            public SafeHBITMAP() : base(true)
            {
            }

            public static implicit operator IntPtr(SafeHBITMAP h) => h.handle;

            protected override bool ReleaseHandle() => DeleteObject(handle);
        }
    }
}
