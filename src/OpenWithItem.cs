/*
 * Lists the shell's recommended handlers for a file extension, and lets the caller open a file
 * with one of them or draw its icon. Load enumerates the association handlers one at a time and
 * keeps each handler COM object inside the item it creates. Invoke later hands that handler a data
 * object built from a file path. CreateBitmapSourceFromIcon turns the stored icon location into a
 * frozen WPF bitmap. Indirect '@' locations are resolved through a shell item image, and ordinary
 * ones are extracted from the icon file.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Vanara.PInvoke;

namespace home_file_manager
{
    public class OpenWithItem
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>表示アプリケーション</summary>
        private readonly Shell32.IAssocHandler _handler;

        /// <summary>アプリケーションの名前</summary>
        public string Name { get; }

        /// <summary>アプリケーションの名前</summary>
        public string UIName { get; }

        /// <summary>アイコンパス</summary>
        public string IconPath { get; }

        /// <summary>アイコンインデックス</summary>
        public int IconIndex { get; }

        /// <summary>コンストラクタ</summary>
        private OpenWithItem(string name, string uiname, string iconpath, int iconindex, Shell32.IAssocHandler handler)
        {
            this.Name = name;
            this.UIName = uiname;
            this.IconPath = iconpath;
            this.IconIndex = iconindex;
            this._handler = handler;
        }

        /// <summary>
        /// Failures return the list built so far. An error HRESULT or a null enumerator gives an
        /// empty list, and an exception part-way through is logged and leaves the handlers already
        /// added.
        /// </summary>
        public static List<OpenWithItem> Load(string ext)
        {
            var list = new List<OpenWithItem>();
            try
            {
                var hr = Shell32.SHAssocEnumHandlers(ext, Shell32.ASSOC_FILTER.ASSOC_FILTER_RECOMMENDED, out var handlers);
                if (hr.Failed || handlers == null)
                {
                    return list;
                }

                // Only the enumerator is released here, since each fetched handler stays
                // referenced by its OpenWithItem.
                using (var handlersReleaser = Vanara.InteropServices.ComReleaserFactory.Create(handlers))
                {
                    var handlerArray = new Shell32.IAssocHandler[1];
                    // Next is asked for one handler at a time, and the loop ends on any non-zero
                    // result or when nothing is fetched.
                    while (handlers.Next(1, handlerArray, out var fetched) == 0 && fetched == 1)
                    {
                        handlerArray[0].GetName(out var name);
                        handlerArray[0].GetUIName(out var uiname);
                        handlerArray[0].GetIconLocation(out var iconpath, out var iconindex);
                        list.Add(new OpenWithItem(name, uiname, iconpath, iconindex, handlerArray[0]));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ForErrorEvent()
                    .Exception(ex)
                    .Log();
            }
            return list;
        }

        /// <summary>
        /// Errors from creating the shell item, binding it or invoking the handler are not caught
        /// here and reach the caller.
        /// </summary>
        public void Invoke(string path)
        {
            var item = Shell32.SHCreateItemFromParsingName<Shell32.IShellItem>(path);
            using (var itemReleaser = Vanara.InteropServices.ComReleaserFactory.Create(item))
            {
                var bhidDataObject = new Guid("B8C0BD9F-ED24-455C-83E6-D5390C4FE8C4");
                var riid = typeof(System.Runtime.InteropServices.ComTypes.IDataObject).GUID;
                // Binding the item with bhidDataObject yields an IDataObject for the file, which
                // is the form that IAssocHandler.Invoke takes.
                var dataObject = (System.Runtime.InteropServices.ComTypes.IDataObject)item.BindToHandler(null, ref bhidDataObject, ref riid);
                using (var dataObjectReleaser = Vanara.InteropServices.ComReleaserFactory.Create(dataObject))
                {
                    this._handler.Invoke(dataObject);
                }
            }
        }

        public BitmapSource? CreateBitmapSourceFromIcon()
        {
            try
            {
                _logger.ForDebugEvent()
                    .Message("{iconPath} {iconIndex}", this.IconPath, this.IconIndex)
                    .Log();

                // A leading '@' marks an indirect string, which SHLoadIndirectString expands into
                // a path. The image then comes from that path's shell item rather than from
                // IconIndex.
                if (IconPath.StartsWith("@"))
                {
                    var buffer = new StringBuilder(1024);
                    var hr = ShlwApi.SHLoadIndirectString(this.IconPath, buffer, 1024, IntPtr.Zero);
                    hr.ThrowIfFailed();
                    var path = buffer.ToString();
                    _logger.ForDebugEvent()
                        .Message("{path}", path)
                        .Log();

                    var item = Shell32.SHCreateItemFromParsingName<Shell32.IShellItem>(path);
                    using (var itemReleaser = Vanara.InteropServices.ComReleaserFactory.Create(item))
                    {
                        // Requests 32x32, and SIIGBF_BIGGERSIZEOK lets the factory return a larger
                        // image.
                        hr = ((Shell32.IShellItemImageFactory)item).GetImage(
                            new SIZE(32, 32), Shell32.SIIGBF.SIIGBF_BIGGERSIZEOK, out var hBitmap);
                        hr.ThrowIfFailed();
                        var bs = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                        // Freezing makes the bitmap read-only, so it can be used from threads
                        // other than the one that created it.
                        bs.Freeze();
                        hBitmap.Dispose();
                        return bs;
                    }
                }
                else
                {
                    var phiconLarge = new HICON[1];
                    // Extracts only one large icon at IconIndex and no small icon. A count of zero
                    // means nothing was extracted.
                    var count = Shell32.ExtractIconEx(this.IconPath, this.IconIndex, phiconLarge, null, 1);
                    if (count == 0)
                    {
                        return null;
                    }

                    var hIcon = phiconLarge[0];
                    var bs = Imaging.CreateBitmapSourceFromHIcon((IntPtr)hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    bs.Freeze();
                    User32.DestroyIcon(hIcon);
                    return bs;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and yields null, including a failed HRESULT thrown above,
                // so callers get no icon.
                _logger.ForErrorEvent()
                    .Exception(ex)
                    .Log();
            }
            return null;
        }
    }
}
