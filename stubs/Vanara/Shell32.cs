// Stand-in for Vanara.PInvoke.Shell32 (not served by the registry): the shell32.dll functions and
// shell COM interfaces that FileInfo, OpenWithItem and PreviewController call, declared over the
// real Windows ones. COM interfaces keep the Windows vtable order up to the last member called.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Vanara.PInvoke
{
    public static class Shell32
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHFILEINFO
        {
            public HICON hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        /// <summary>
        /// Only the four flags used here are declared; Vanara's SHGFI enum has the full set of
        /// SHGFI values from the Windows headers. The SHIL, ASSOC_FILTER and SIIGBF enums below are
        /// cut down the same way, to SHIL_JUMBO, ASSOC_FILTER_RECOMMENDED and SIIGBF_BIGGERSIZEOK.
        /// </summary>
        [Flags]
        public enum SHGFI : uint
        {
            SHGFI_ICON = 0x000000100,
            SHGFI_TYPENAME = 0x000000400,
            SHGFI_SYSICONINDEX = 0x000004000,
            SHGFI_USEFILEATTRIBUTES = 0x000000010,
        }

        public enum SHIL
        {
            SHIL_JUMBO = 4,
        }

        public enum ASSOC_FILTER
        {
            ASSOC_FILTER_RECOMMENDED = 1,
        }

        [Flags]
        public enum SIIGBF
        {
            SIIGBF_BIGGERSIZEOK = 0x1,
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SHGetFileInfo(string pszPath, FileAttributes dwFileAttributes, ref SHFILEINFO psfi, int cbFileInfo, SHGFI uFlags);

        [DllImport("shell32.dll", EntryPoint = "#727")]
        public static extern HRESULT SHGetImageList(SHIL iImageList, in Guid riid, [MarshalAs(UnmanagedType.IUnknown)] ref object ppv);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern HRESULT SHAssocEnumHandlers(string pszExtra, ASSOC_FILTER afFilter, out IEnumAssocHandlers ppEnumHandler);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern HRESULT SHCreateItemFromParsingName(string pszPath, IBindCtx pbc, in Guid riid, [MarshalAs(UnmanagedType.Interface)] out object ppv);

        public static T SHCreateItemFromParsingName<T>(string pszPath) where T : class
        {
            SHCreateItemFromParsingName(pszPath, null, typeof(T).GUID, out var ppv).ThrowIfFailed();
            return (T)ppv;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern uint ExtractIconEx(string lpszFile, int nIconIndex, [Out] HICON[] phiconLarge, [Out] HICON[] phiconSmall, uint nIcons);

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("F04061AC-1659-4a3f-A954-775AA57FC083")]
        public interface IAssocHandler
        {
            void GetName([MarshalAs(UnmanagedType.LPWStr)] out string ppsz);
            void GetUIName([MarshalAs(UnmanagedType.LPWStr)] out string ppsz);
            void GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] out string ppszPath, out int pIndex);
            [PreserveSig] HRESULT IsRecommended();
            void MakeDefault([MarshalAs(UnmanagedType.LPWStr)] string pszDescription);
            void Invoke(IDataObject pdo);
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("973810ae-9599-4b88-9e4d-6ee98c9552da")]
        public interface IEnumAssocHandlers
        {
            [PreserveSig]
            HRESULT Next(uint celt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IAssocHandler[] rgelt, out uint pceltFetched);
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
        public interface IShellItem
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            object BindToHandler(IBindCtx pbc, ref Guid bhid, ref Guid riid);
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
        public interface IShellItemImageFactory
        {
            [PreserveSig]
            HRESULT GetImage(SIZE size, SIIGBF flags, out Gdi32.SafeHBITMAP phbm);
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("8895b1c6-b41f-4c1c-a562-0d564250836f")]
        public interface IPreviewHandler
        {
            void SetWindow(HWND hwnd, ref RECT prc);
            void SetRect(ref RECT prc);
            void DoPreview();
            void Unload();
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("b7d14566-0509-4cce-a71f-0a554233bd9b")]
        public interface IInitializeWithFile
        {
            void Initialize([MarshalAs(UnmanagedType.LPWStr)] string pszFilePath, STGM grfMode);
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f")]
        public interface IInitializeWithStream
        {
            void Initialize(IStream pstream, STGM grfMode);
        }
    }
}
