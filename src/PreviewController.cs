/*
 * Hosts a shell preview handler inside a WinForms panel placed in a WPF WindowsFormsHost. Show
 * first releases any previous handler. Unless a CLSID is given, it picks one for the file's
 * extension from the registry. It then creates the COM object, initializes it from the file path
 * or a stream, gives it the panel's window and size, and starts the preview. The panel's
 * SizeChanged event keeps the handler's rectangle in step with the panel, and Close unloads and
 * releases the handler. At most one handler is held, and _handler is null whenever nothing is
 * shown.
 */
using NLog;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Vanara.PInvoke;

namespace home_file_manager
{
    /// <summary>
    /// WPF前提の大原則に反しますが、操作の簡単さの点から、Winform を利用します。
    /// </summary>
    public class PreviewController
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>プレビューを表示する WindowsFormsHost </summary>
        private readonly WindowsFormsHost _host;
        /// <summary>プレビューを表示する Winforms のパネル </summary>
        private readonly Panel _panel;
        /// <summary>プレビューを表示するためのハンドラ</summary>
        private Shell32.IPreviewHandler? _handler;
        /// <summary>プレビュー対象となっているパス</summary>
        private string? _currentPath;

        /// <summary>コンストラクタ</summary>
        public PreviewController(WindowsFormsHost host)
        {
            this._host = host;
            // The panel fills the host, so its client size follows the WPF layout, and that size
            // is what GetClientRect reports.
            _panel = new Panel { Dock = DockStyle.Fill };
            _host.Child = _panel;

            // WPF 側のサイズ変更に追随
            _panel.SizeChanged += (_, __) => UpdateRect();
        }

        /// <summary>プレビューを表示する</summary>
        public bool Show(string filePath, Guid? clsid = null)
        {
            // Closing first means a failed Show leaves nothing on screen rather than the previous
            // file's preview.
            Close();
            _currentPath = filePath;

            try
            {
                // 拡張子から CLSID 解決（未指定時）
                if (clsid == null)
                {
                    // For example, 'Report.PDF' becomes '.pdf'. A file with no extension returns
                    // false before any registry lookup.
                    var ext = Path.GetExtension(filePath)?.ToLowerInvariant();
                    if (string.IsNullOrEmpty(ext)) return false;
                    clsid = GetPreviewHandlerClsid(ext);
                }
                if (clsid == null)
                {
                    _logger.ForDebugEvent()
                        .Message("clsid is null")
                        .Log();
                    return false;
                }

                // COM インスタンス化（直接キャスト）
                Type? t = Type.GetTypeFromCLSID(clsid.Value, throwOnError: true);
                // The cast throws if the class does not implement IPreviewHandler, and the catch
                // below then returns false.
                _handler = (Shell32.IPreviewHandler)Activator.CreateInstance(t!);

                // 初期化（IInitializeWithFile を優先、ほかは IInitializeWithStream を試す）
                if (_handler is Shell32.IInitializeWithFile initFile)
                {
                    // Initialization failures in any branch, including the unsupported case, fall
                    // to the catch, which releases the handler and returns false.
                    initFile.Initialize(filePath, STGM.STGM_READ);
                }
                else if (_handler is Shell32.IInitializeWithStream initStream)
                {
                    var hr = ShlwApi.SHCreateStreamOnFileEx(
                        filePath, STGM.STGM_READ | STGM.STGM_SHARE_DENY_NONE,
                        0, false, null, out var stream);
                    if (hr.Failed || stream == null)
                        throw new COMException("SHCreateStreamOnFileEx failed", (int)hr);
                    initStream.Initialize(stream, STGM.STGM_READ);
                    // The handler keeps its own reference; ours is released so the file closes
                    // when the handler is unloaded.
                    Marshal.ReleaseComObject(stream);
                }
                else
                {
                    // その他の初期化方式は未対応
                    throw new NotSupportedException("このプレビューハンドラーの初期化方式に未対応です。");
                }

                // ウィンドウとクライアント矩形を渡す
                EnsureHandleCreated(_panel);
                // The panel's handle is created first because SetWindow needs a real parent window
                // for the preview.
                var rc = GetClientRect();
                _handler.SetWindow((HWND)_panel.Handle, ref rc);

                // 初期表示（内部で Shell が子ウィンドウを _panel に作る）
                _handler.DoPreview();
                return true;
            }
            catch
            {
                // Every exception is swallowed, so callers see only false. Close releases and
                // resets _handler.
                Close();
                return false;
            }
        }

        /// <summary>描画矩形更新</summary>
        public void UpdateRect()
        {
            // Does nothing when no preview is shown, so resize events before Show or after Close
            // are harmless.
            if (_handler == null) return;
            try
            {
                var rc = GetClientRect();
                _handler.SetRect(ref rc);
            }
            catch { /* 破棄中などは無視 */ }
        }

        /// <summary>クローズ処理</summary>
        public void Close()
        {
            // Unload errors are ignored so that the COM object is still released.
            // FinalReleaseComObject drops all runtime references to it at once.
            if (_handler != null)
            {
                try { _handler.Unload(); } catch { }
                Marshal.FinalReleaseComObject(_handler);
                _handler = null;
            }
            _currentPath = null;
        }

        /// <summary>Dispose</summary>
        public void Dispose()
        {
            Close();
            _panel.SizeChanged -= (_, __) => UpdateRect();
            _host.Child = null;
            _panel.Dispose();
        }

        /// <summary>ハンドルの生成を保証</summary>
        private static void EnsureHandleCreated(Control c)
        {
            if (!c.IsHandleCreated) c.CreateControl(); // IsHandleCreated を保証
        }

        /// <summary>クライアント矩形を取得</summary>
        private RECT GetClientRect()
        {
            // A panel with zero size, for example before layout, is reported as 1x1, so the
            // handler never receives an empty rectangle.
            var size = _panel.ClientSize;
            if (size.Width <= 0 || size.Height <= 0)
                return new RECT(0, 0, 1, 1);
            return new RECT(0, 0, size.Width, size.Height);
        }

        /// <summary>Edge の PDF ハンドラを取得</summary>
        public static Guid GetEdgePreviewHandlerClsid()
        {
            return new Guid("{3A84F9C2-6164-485C-A7D9-4B27F8AC009E}");
        }

        /// <summary>Acrobat Reader の PDF ハンドラを取得</summary>
        public static Guid GetAcrobatReaderPdfPreviewHandlerClsid()
        {
            return new Guid("{DC6EFB56-9CFA-464D-8880-44885D7DC193}");
        }

        /// <summary>Edge の PDF 閲覧ハンドラを設定しているか確認する</summary>
        public static string? CheckEdgePdfPreviewHandler()
        {
            // Returns the default value of the Edge CLSID's key under HKEY_CLASSES_ROOT, or null
            // when that class is not registered. GetPreviewHandlerClsid takes a non-null result to
            // mean the handler is present.
            using var hkcr = Registry.ClassesRoot;
            using var key = hkcr.OpenSubKey($"CLSID\\{GetEdgePreviewHandlerClsid():B}");
            if (key?.GetValue(null) is string s)
            {
                return s;
            }
            return null;
        }

        /// <summary>
        /// Searches HKEY_CLASSES_ROOT in a fixed order and returns the first readable GUID. The
        /// order is the extension's own ShellEx key, SystemFileAssociations for the extension, the
        /// extension's ProgID, its PerceivedType, its Content Type under the MIME database, and
        /// then the '*' key. For '.pdf', the Edge handler comes first when overridePdfSettings and
        /// UseEdgePdfPreviewHandler are on and the Edge class is registered.
        /// </summary>
        public static Guid? GetPreviewHandlerClsid(string ext, bool overridePdfSettings = true)
        {
            // ext is lowercased for this test, so '.PDF' also matches.
            if (ext.ToLower() == ".pdf" && overridePdfSettings && Settings.Default.UseEdgePdfPreviewHandler &&
                CheckEdgePdfPreviewHandler() != null)
            {
                return GetEdgePreviewHandlerClsid();
            }

            using var hkcr = Microsoft.Win32.Registry.ClassesRoot;

            // A key whose default value is missing or is not a parseable GUID counts as not found,
            // and the search moves on to the next location.
            bool TryGetClsid(string sub, out Guid guid, in string ext, in RegistryKey hkcr)
            {
                using var key = hkcr.OpenSubKey(sub);
                if (key?.GetValue(null) is string s && Guid.TryParse(s, out guid))
                {
                    _logger.ForDebugEvent()
                        .Message("GetPreviewHandlerClsid({ext}) => ({k},{s})", ext, key, s)
                        .Log();
                    return true;
                }
                guid = default;
                return false;
            }

            if (TryGetClsid($"{ext}\\ShellEx\\{{8895b1c6-b41f-4c1c-a562-0d564250836f}}", out var guid1, ext, hkcr)) return guid1;
            if (TryGetClsid($@"SystemFileAssociations\{ext}\ShellEx\{{8895b1c6-b41f-4c1c-a562-0d564250836f}}", out var guid2, ext, hkcr)) return guid2;
            // The extension key is opened once and reused for the ProgID, PerceivedType and
            // Content Type probes. When it does not exist, all three probes are skipped.
            using (var assoc = hkcr.OpenSubKey(ext))
            {
                if (assoc?.GetValue(null) is string progId && !string.IsNullOrEmpty(progId))
                {
                    if (TryGetClsid($@"{progId}\ShellEx\{{8895b1c6-b41f-4c1c-a562-0d564250836f}}", out var guid4, ext, hkcr)) return guid4;
                }

                if (assoc?.GetValue("PerceivedType") is string perceived && !string.IsNullOrEmpty(perceived))
                {
                    if (TryGetClsid($@"SystemFileAssociations\{perceived}\ShellEx\{{8895b1c6-b41f-4c1c-a562-0d564250836f}}", out var guid5, ext, hkcr)) return guid5;
                }

                if (assoc?.GetValue("Content Type") is string contentType && !string.IsNullOrEmpty(contentType))
                {
                    if (TryGetClsid($@"MIME\Database\Content Type\{contentType}\ShellEx\{{8895b1c6-b41f-4c1c-a562-0d564250836f}}", out var guid6, ext, hkcr)) return guid6;
                }

            }
            // The '*' key is checked last, so any registration for a specific type takes
            // precedence over a handler registered for all files.
            if (TryGetClsid("*\\ShellEx\\{8895b1c6-b41f-4c1c-a562-0d564250836f}", out var guid3, ext, hkcr)) return guid3;

            _logger.ForDebugEvent()
                .Message("GetPreviewHandlerClsid({ext}) => not found", ext)
                .Log();
            return null;
        }
    }
}
