/*
 * Resolves a display type name, a small icon and a large icon for a file system entry from the
 * Windows shell, with a fixed icon and type for the drive whose path is /docs/. Icons are turned
 * into frozen WPF bitmaps and cached process-wide under weak references. Entries of the same kind
 * therefore share bitmaps while any of them are alive.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Vanara.PInvoke;

namespace home_file_manager {

    public class FileInfo {

        /// <summary>
        /// Keys are the shell type name, plus the extension for files; drives and other types get
        /// no key and are not cached.
        /// </summary>
        private static readonly ConcurrentDictionary<string, WeakReference<BitmapSource>> _iconCaches = new ConcurrentDictionary<string, WeakReference<BitmapSource>>();
        private static readonly ConcurrentDictionary<string, WeakReference<BitmapSource>> _largeIconCaches = new ConcurrentDictionary<string, WeakReference<BitmapSource>>();

        public FileInfo(string type, string path, string name) {
            if (type == "drive" && string.Equals(path, "/docs/", StringComparison.OrdinalIgnoreCase)) {
                SetIcon(Properties.Resources.Icon);
                // The app icon is loaded again at 256 by 256 for the large image and disposed once
                // it has been converted.
                using (var largeIcon = new System.Drawing.Icon(Properties.Resources.Icon, 256, 256)) {
                    SetLargeIcon(largeIcon);
                }
                Type = Properties.Resources.CloudDrive;
            } else {
                Initialize(type, path, name);
            }
        }

        private void Initialize(string type, string path, string name) {
            // With SHGFI_USEFILEATTRIBUTES the shell answers from these attributes and the name
            // alone, so the entry need not exist locally.
            var fileAttributes = type == "directory" ? System.IO.FileAttributes.Directory : System.IO.FileAttributes.Normal;
            var shFileInfo = new Shell32.SHFILEINFO();
            // https://docs.microsoft.com/ja-jp/windows/win32/api/shellapi/nf-shellapi-shgetfileinfoa#remarks
            // For optimal performance, specify a short path instead of a fully-qualified path.
            bool longPath = path.Length > 256;
            // SYSICONINDEX also fills iIcon, the index used later to fetch the jumbo icon from the
            // system image list. If the call fails, Type and both icons stay null.
            if (Shell32.SHGetFileInfo(longPath ? name : path, fileAttributes, ref shFileInfo, Marshal.SizeOf(shFileInfo), Shell32.SHGFI.SHGFI_TYPENAME | Shell32.SHGFI.SHGFI_ICON | Shell32.SHGFI.SHGFI_USEFILEATTRIBUTES | Shell32.SHGFI.SHGFI_SYSICONINDEX) != IntPtr.Zero) {
                Type = shFileInfo.szTypeName;

                string? cacheKey = null;
                if (type == "directory") {
                    cacheKey = shFileInfo.szTypeName;
                } else if (type == "file") {
                    cacheKey = shFileInfo.szTypeName;
                    // Only the last extension is appended: for a file named a.tar.gz with type
                    // name T the key is T.gz, while a name with no dot keeps the key T.
                    var match = Regex.Match(name, @"(\.[^\.]+)$");
                    if (match.Success) {
                        cacheKey += match.Groups[1].Value;
                    }
                }
                // A weak reference whose bitmap has been collected counts as a miss, and the entry
                // is overwritten below.
                if (cacheKey != null && _iconCaches.TryGetValue(cacheKey, out WeakReference<BitmapSource> weakRef) && weakRef.TryGetTarget(out BitmapSource cachedBitmap)) {
                    IconBitmap = cachedBitmap;
                }
                if (cacheKey != null && _largeIconCaches.TryGetValue(cacheKey, out WeakReference<BitmapSource> largeWeakRef) && largeWeakRef.TryGetTarget(out BitmapSource cachedLargeBitmap)) {
                    LargeIconBitmap = cachedLargeBitmap;
                }
                // When both bitmaps come from the cache, the shell icon handle is still destroyed
                // before returning.
                if (IconBitmap != null && LargeIconBitmap != null) {
                    User32.DestroyIcon(shFileInfo.hIcon);
                    return;
                }

                if (IconBitmap == null) {
                    IconBitmap = Imaging.CreateBitmapSourceFromHIcon(shFileInfo.hIcon.DangerousGetHandle(), System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // Freezing makes the bitmap read-only so it can be shared through the cache
                    // and across threads.
                    IconBitmap.Freeze();
                    if (cacheKey != null) {
                        _iconCaches[cacheKey] = new WeakReference<BitmapSource>(IconBitmap);
                    }
                }
                User32.DestroyIcon(shFileInfo.hIcon);

                if (LargeIconBitmap == null) {
                    object imListObj = null;
                    var hResult = Shell32.SHGetImageList(Shell32.SHIL.SHIL_JUMBO, typeof(ComCtl32.IImageList).GUID, ref imListObj);
                    if (hResult.Succeeded) {
                        if (imListObj is ComCtl32.IImageList imList) {
                            var hIcon = imList.GetIcon(shFileInfo.iIcon, ComCtl32.IMAGELISTDRAWFLAGS.ILD_TRANSPARENT);
                            LargeIconBitmap = Imaging.CreateBitmapSourceFromHIcon(hIcon.DangerousGetHandle(), System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                            LargeIconBitmap.Freeze();
                            User32.DestroyIcon(hIcon);
                        }
                    }
                }
                // Without a jumbo icon the small bitmap stands in, and it is then cached as the
                // large one too.
                if (LargeIconBitmap == null) {
                    LargeIconBitmap = IconBitmap;
                }
                if (cacheKey != null && LargeIconBitmap != null) {
                    _largeIconCaches[cacheKey] = new WeakReference<BitmapSource>(LargeIconBitmap);
                }
            }
        }

        private void SetIcon(System.Drawing.Icon icon) {
            IconBitmap = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            IconBitmap.Freeze();
        }
        private void SetLargeIcon(System.Drawing.Icon icon) {
            LargeIconBitmap = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            LargeIconBitmap.Freeze();
        }

        public string Type { get; set; }

        public BitmapSource IconBitmap { get; private set; }

        public BitmapSource LargeIconBitmap { get; private set; }
    }
}
