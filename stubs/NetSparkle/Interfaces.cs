// Stand-in for the NetSparkleUpdater interfaces that home-file-manager implements or receives:
// the UI factory and its windows, the signature verifier and the log writer.
using System;
using System.Collections.Generic;
using NetSparkleUpdater.Enums;

namespace NetSparkleUpdater.Interfaces
{
    public interface ILogger
    {
        void PrintMessage(string message, params object[] arguments);
    }

    public interface ISignatureVerifier
    {
        /// <summary>
        /// True only when signature is a valid signature of the file's bytes.
        /// </summary>
        bool VerifySignatureOfFile(string signature, string path);
    }

    /// <summary>
    /// The window that offers an update; UserResponded is raised once it closes, with Result set.
    /// </summary>
    public interface IUpdateAvailable
    {
        UpdateAvailableResult Result { get; }

        event EventHandler UserResponded;

        void Show();
    }

    public interface IDownloadProgress
    {
        /// <summary>
        /// Raised when the user asks to install the verified download.
        /// </summary>
        event EventHandler InstallAndRelaunch;

        void Show();

        void Close();

        void OnDownloadProgressChanged(long bytesReceived, long totalBytes);

        void FinishedDownloadingFile(bool isDownloadedFileValid);
    }

    public interface ICheckingForUpdates
    {
        void Close();
    }

    public interface IUIFactory
    {
        IUpdateAvailable CreateUpdateAvailableWindow(List<AppCastItem> updates, ISignatureVerifier signatureVerifier, string currentVersion = "", string appName = "the application", bool isUpdateAlreadyDownloaded = false);

        IDownloadProgress CreateProgressWindow(string downloadTitle, string actionButtonTitleAfterDownload);

        ICheckingForUpdates ShowCheckingForUpdates();

        void ShowUnknownInstallerFormatMessage(string downloadFileName);

        void ShowVersionIsUpToDate();

        void ShowVersionIsSkippedByUserRequest();

        void ShowCannotDownloadAppcast(string appcastUrl);
    }
}
