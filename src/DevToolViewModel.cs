/*
 * Backs a developer tools view: the constructor loads two appcast choices, the current appcast URL
 * and the Edge PDF preview flag from Settings.Default, then builds a PDF preview handler report
 * and takes a first memory reading. TotalMemory is the only property that raises change
 * notifications, and it is refreshed by two commands, one of which forces a full collection first.
 * Apply compares the edited values with the stored settings and saves only those that differ. A
 * changed appcast URL is also pushed to the running App.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace home_file_manager
{
    public class DevToolViewModel : INotifyPropertyChanged
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChanged

        /// <summary>
        /// Filled once by the constructor with two entries; as a plain List it gives a bound view
        /// no notice of later additions.
        /// </summary>
        public List<DevToolAppcastItem> AppcastItems { get; } = new List<DevToolAppcastItem>();
        /// <summary>
        /// Starts as the stored setting, so Apply saves nothing unless another URL was chosen.
        /// </summary>
        public string AppcastUrl { get; set; }
        public bool UseEdgePdfPreviewHandler { get; set; } = true;

        private string _totalMemory = string.Empty;
        public string TotalMemory
        {
            get { return _totalMemory; }
            set
            {
                if (_totalMemory != value)
                {
                    _totalMemory = value;
                    OnPropertyChanged(nameof(TotalMemory));
                }
            }
        }

        /// <summary>
        /// Built once by UpdatePdfPreviewHandlerInfo during construction; it raises no change
        /// notification, so later updates would not reach a bound view.
        /// </summary>
        public string PdfPreviewHandlerInfo { get; set; } = string.Empty;

        public DevToolViewModel()
        {
            // Commands are created before the first UpdateTotalMemory call, so they exist before
            // any binding reads them.
            UpdateTotalMemoryWithoutGC = new AsyncRelayCommand<object>(UpdateTotalMemoryWithoutGCExecute);
            UpdateTotalMemoryWithGC = new AsyncRelayCommand<object>(UpdateTotalMemoryWithGCExecute);

            AppcastItems.Add(new DevToolAppcastItem { Name = "検証版", Url = Settings.Default.NetSparkleAppcastStagingUrl });
            AppcastItems.Add(new DevToolAppcastItem { Name = "開発版", Url = Settings.Default.NetSparkleAppcastDevelopmentUrl });
            AppcastUrl = Settings.Default.NetSparkleAppcastUrl;
            UseEdgePdfPreviewHandler = Settings.Default.UseEdgePdfPreviewHandler;
            UpdatePdfPreviewHandlerInfo();
            UpdateTotalMemory(false);
        }

        /// <summary>
        /// Builds three report sections separated by blank lines: the handler found with the false
        /// argument (reported as the system default), the one found with true (reported as the one
        /// this app uses), and the Edge handler check. A CLSID that matches neither the Edge nor
        /// the Acrobat Reader CLSID gets no label line.
        /// </summary>
        private void UpdatePdfPreviewHandlerInfo()
        {
            var sb = new StringBuilder();

            {
                var handlerClsid = PreviewController.GetPreviewHandlerClsid(".pdf", false);
                if (handlerClsid != null)
                {
                    // The null check above means this returns the held CLSID, not a default Guid.
                    var clsid = handlerClsid.GetValueOrDefault();
                    sb.AppendLine("システムのデフォルトPDFプレビューハンドラーは{" + clsid.ToString() + "}です。");
                    if (clsid == PreviewController.GetEdgePreviewHandlerClsid())
                    {
                        sb.AppendLine("これはEdgeのPDFプレビューハンドラーです。");
                    }
                    else if (clsid == PreviewController.GetAcrobatReaderPdfPreviewHandlerClsid())
                    {
                        sb.AppendLine("これはAcrobat ReaderのPDFプレビューハンドラーです。");
                    }
                }
                else
                {
                    sb.AppendLine("システムのデフォルトPDFプレビューハンドラーが見つかりませんでした。");
                }
            }

            sb.Append("\n");

            {
                var handlerClsid = PreviewController.GetPreviewHandlerClsid(".pdf", true);
                if (handlerClsid != null)
                {
                    var clsid = handlerClsid.GetValueOrDefault();
                    sb.AppendLine("HOME File Managerが利用するPDFプレビューハンドラーは{" + clsid.ToString() + "}です。");
                    if (clsid == PreviewController.GetEdgePreviewHandlerClsid())
                    {
                        sb.AppendLine("これはEdgeのPDFプレビューハンドラーです。");
                    }
                    else if (clsid == PreviewController.GetAcrobatReaderPdfPreviewHandlerClsid())
                    {
                        sb.AppendLine("これはAcrobat ReaderのPDFプレビューハンドラーです。");
                    }
                }
                else
                {
                    sb.AppendLine("HOME File Managerが利用可能なPDFプレビューハンドラーが見つかりませんでした。");
                }
            }

            sb.Append("\n");

            {
                // Whatever CheckEdgePdfPreviewHandler returns is appended as text when it is not
                // null.
                var clsid = PreviewController.CheckEdgePdfPreviewHandler();
                if (clsid != null)
                {
                    sb.Append("EdgeのPDFプレビューハンドラーが見つかりました: " + clsid);
                }
                else
                {
                    sb.Append("EdgeのPDFプレビューハンドラーが見つかりませんでした。");
                }
            }

            sb.Append("\n");

            PdfPreviewHandlerInfo = sb.ToString();
        }

        /// <summary>
        /// With forceFullCollection true, GC.GetTotalMemory collects before measuring. Example:
        /// 5,242,880 bytes / 1024 / 1024 gives 5.0, shown as "5.0 MB" followed by the local time in
        /// milliseconds.
        /// </summary>
        private void UpdateTotalMemory(bool forceFullCollection)
        {
            var bytes = GC.GetTotalMemory(forceFullCollection);
            var current = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff");
            TotalMemory = string.Format("{0:F1} MB (計測: {1})", bytes / 1024.0 / 1024.0, current);
        }

        /// <summary>
        /// Runs synchronously and always returns a completed task holding true. Each setting is
        /// saved separately, and only if it changed.
        /// </summary>
        public Task<bool> Apply()
        {
            _logger.ForDebugEvent()
                .Message("{url}", AppcastUrl)
                .Log();
            if (Settings.Default.NetSparkleAppcastUrl != AppcastUrl)
            {
                Settings.Default.NetSparkleAppcastUrl = AppcastUrl;
                Settings.Default.Save();

                // If the current application is not App, the URL is still saved but not applied
                // until it is read again elsewhere.
                if (System.Windows.Application.Current is App app)
                {
                    _logger.ForDebugEvent()
                        .Log();
                    app.SetAppcastUrl(Settings.Default.NetSparkleAppcastUrl);
                }
            }

            if (Settings.Default.UseEdgePdfPreviewHandler != UseEdgePdfPreviewHandler)
            {
                Settings.Default.UseEdgePdfPreviewHandler = UseEdgePdfPreviewHandler;
                Settings.Default.Save();
            }

            return Task.FromResult(true);
        }

        public AsyncRelayCommand<object> UpdateTotalMemoryWithoutGC { get; }

        private Task UpdateTotalMemoryWithoutGCExecute(object parameter)
        {
            // Measures without forcing a collection, so garbage that has not yet been collected is
            // still counted.
            UpdateTotalMemory(false);
            return Task.CompletedTask;
        }

        public AsyncRelayCommand<object> UpdateTotalMemoryWithGC { get; }

        private Task UpdateTotalMemoryWithGCExecute(object parameter)
        {
            UpdateTotalMemory(true);
            return Task.CompletedTask;
        }
    }
}
