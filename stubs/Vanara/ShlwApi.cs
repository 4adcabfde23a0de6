// Stand-in for Vanara.PInvoke.ShlwApi (not served by the registry): the shlwapi.dll functions that
// OpenWithItem and PreviewController call.
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Vanara.PInvoke
{
    public static class ShlwApi
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        public static extern HRESULT SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, uint cchOutBuf, IntPtr ppvReserved);

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        public static extern HRESULT SHCreateStreamOnFileEx(string pszFile, STGM grfMode, uint dwAttributes, [MarshalAs(UnmanagedType.Bool)] bool fCreate, IStream pstmTemplate, out IStream ppstm);
    }
}
