// Stand-in for Ole32 of Vanara.PInvoke.Ole (not served by the registry): the drop target interface
// through which MainViewModel hands files to a SendTo entry, declared over the real Windows one.
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Vanara.PInvoke
{
    public static class Ole32
    {
        [Flags]
        public enum DROPEFFECT : uint
        {
            DROPEFFECT_NONE = 0,
            DROPEFFECT_COPY = 1,
            DROPEFFECT_MOVE = 2,
            DROPEFFECT_LINK = 4,
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("00000122-0000-0000-C000-000000000046")]
        public interface IDropTarget
        {
            [PreserveSig]
            HRESULT DragEnter(IDataObject pDataObj, MouseButtonState grfKeyState, POINT pt, ref DROPEFFECT pdwEffect);
            [PreserveSig]
            HRESULT DragOver(MouseButtonState grfKeyState, POINT pt, ref DROPEFFECT pdwEffect);
            [PreserveSig]
            HRESULT DragLeave();
            [PreserveSig]
            HRESULT Drop(IDataObject pDataObj, MouseButtonState grfKeyState, POINT pt, ref DROPEFFECT pdwEffect);
        }
    }
}
