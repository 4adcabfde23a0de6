// Stand-in for Vanara.PInvoke.ComCtl32 (not served by the registry): the image list interface that
// FileInfo reads the jumbo system icons from, in the Windows vtable order up to GetIcon.
using System;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke
{
    public static class ComCtl32
    {
        [Flags]
        public enum IMAGELISTDRAWFLAGS
        {
            ILD_TRANSPARENT = 0x00000001,
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("46EB5926-582E-4017-9FDF-E8998DAA0950")]
        public interface IImageList
        {
            int Add(IntPtr hbmImage, IntPtr hbmMask);
            int ReplaceIcon(int i, HICON hicon);
            void SetOverlayImage(int iImage, int iOverlay);
            void Replace(int i, IntPtr hbmImage, IntPtr hbmMask);
            int AddMasked(IntPtr hbmImage, uint crMask);
            void Draw(IntPtr pimldp);
            void Remove(int i);
            HICON GetIcon(int i, IMAGELISTDRAWFLAGS flags);
        }
    }
}
