/*
 * Localizes the NetSparkle WPF update dialogs. The library's UIFactory builds each window, and
 * this class then overwrites its title and texts with strings from the application's Resources.
 * Texts held in view models are replaced right after the window is created. Button and label texts
 * inside the window template are replaced in a Loaded handler, which searches the visual tree with
 * the three recursive Find helpers, either by element Name or by the template's default English
 * text. Simple notices go through ShowMessageImpl, which shows a MessageNotificationWindow with a
 * localized title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using home_file_manager.Properties;
using NLog;
using NLog.Targets;
using NetSparkleUpdater;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.UI.WPF;
using NetSparkleUpdater.UI.WPF.ViewModels;

namespace home_file_manager;

/// <summary>
/// NetSparkle UIFactory クラス
/// </summary>
public class NetSparkleUIFactory(ImageSource applicationIcon) : UIFactory(applicationIcon)
{
    /// <summary>
    /// logger
    /// </summary>
    private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// 特定の名前を持つ子要素を再帰的に検索
    /// </summary>
    public static T? FindChildByName<T>(DependencyObject parent, string name) where T : FrameworkElement
    {
        // The search is depth-first and pre-order: each child is tested before its own subtree, so
        // the first match in child order wins. The parent passed in is never tested itself, only
        // its descendants.
        if (parent == null)
        {
            return null;
        }

        int childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childCount; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);

            if (child is T frameworkElement && frameworkElement.Name == name)
            {
                return frameworkElement;
            }

            // A child that did not match is searched in turn. A null result from its subtree means
            // the loop moves on to the next sibling, and null at the end means no element of type
            // T with that Name exists below parent.
            T? result = FindChildByName<T>(child, name);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// テキストを持つ子のTextBlock要素を再帰的に検索
    /// </summary>
    public static TextBlock? FindChildTextBlockByText(DependencyObject parent, string text)
    {
        // Same walk as FindChildByName, but a match is a TextBlock whose Text equals the given
        // string exactly, with case-sensitive ordinal string equality.
        if (parent == null) return null;
        int childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childCount; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is TextBlock tb && tb.Text == text)
            {
                return tb;
            }
            TextBlock? result = FindChildTextBlockByText(child, text);
            if (result != null)
            {
                return result;
            }
        }
        return null;
    }

    /// <summary>
    /// 特定のコンテンツを持つ子要素を再帰的に検索
    /// </summary>
    public static T? FindChildByContent<T>(DependencyObject parent, object content) where T : ContentControl
    {
        if (parent == null)
        {
            return null;
        }

        int childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childCount; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);

            // Static object.Equals copes with a null Content and compares strings by value, so a
            // Button whose Content is the string "Cancel" matches that literal.
            if (child is T contentControl && Equals(contentControl.Content, content))
            {
                return contentControl;
            }

            T? result = FindChildByContent<T>(child, content);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }

    public override IUpdateAvailable CreateUpdateAvailableWindow(List<AppCastItem> updates, ISignatureVerifier signatureVerifier, string currentVersion = "", string appName = "the application", bool isUpdateAlreadyDownloaded = false)
    {
        _logger.ForDebugEvent().Message("{currentVersion} {appName}", currentVersion, appName).Log();

        // The base factory builds the window. Only the WPF UpdateAvailableWindow is adjusted; any
        // other implementation is returned untouched.
        IUpdateAvailable result = base.CreateUpdateAvailableWindow(updates, signatureVerifier, currentVersion, appName, isUpdateAlreadyDownloaded);
        if (result is UpdateAvailableWindow window)
        {
            _logger.ForDebugEvent().Message("{title}", window.Title).Log();

            // ロケール切り替えのため手動で設定する
            AppCastItem item = updates.FirstOrDefault();
            // The first entry in updates supplies the offered version. FirstOrDefault yields null
            // on an empty list, which selects the info text without versions.
            if (window.DataContext is UpdateAvailableWindowViewModel viewModel)
            {
                _logger.ForDebugEvent().Message("{titleHeaderText}", viewModel.TitleHeaderText).Log();
                // The header text is replaced by the localized resource formatted with appName.
                viewModel.TitleHeaderText = string.Format(Resources.NewVersionIsAvailable1, appName);

                if (item == null)
                {
                    viewModel.InfoText = Resources.QuestionUpdateNow0;
                }
                else
                {
                    // Format arguments are, in order, appName, the first item's Version and
                    // currentVersion.
                    viewModel.InfoText = string.Format(Resources.QuestionUpdateNow3, appName, item.Version, currentVersion);
                }
            }

            window.Title = Resources.SoftwareUpdate;

            // The buttons come from the window's template, which is only in the visual tree once
            // the window has loaded, so they are looked up by Name in the Loaded handler. A button
            // that is not found keeps its original text.
            window.Loaded += (s, e) =>
            {
                // ロケール切り替えのため手動で設定する
                Button? skipButton = FindChildByName<Button>(window, "SkipButton");
                if (skipButton != null)
                {
                    _logger.ForDebugEvent().Message("{content}", skipButton.Content).Log();
                    skipButton.Content = Resources.SkipThisVersion;
                }
                Button? remindButton = FindChildByName<Button>(window, "RemindMeLaterButton");
                if (remindButton != null)
                {
                    remindButton.Content = Resources.RemindMeLater;
                }
                Button? downloadInstallButton = FindChildByName<Button>(window, "DownloadInstallButton");
                if (downloadInstallButton != null)
                {
                    downloadInstallButton.Content = Resources.DownloadInstall;
                }
            };
        }
        return result;
    }

    public override IDownloadProgress CreateProgressWindow(string downloadTitle, string actionButtonTitleAfterDownload)
    {
        _logger.ForDebugEvent().Message("{downloadTitle} {actionButtonTitleAfterDownload}", downloadTitle, actionButtonTitleAfterDownload).Log();

        // ロケール切り替えのため手動で設定する
        downloadTitle = "";
        // The caller's title is dropped and the button label is forced to the localized resource
        // before the base call, so whatever text NetSparkle passes in never reaches the window.
        actionButtonTitleAfterDownload = Resources.InstallRelaunch;

        IDownloadProgress result = base.CreateProgressWindow(downloadTitle, actionButtonTitleAfterDownload);

        // Only the WPF DownloadProgressWindow gets the localized title; any other result is
        // returned as built.
        if (result is DownloadProgressWindow window)
        {
            window.Title = Resources.SoftwareUpdate;
        }
        return result;
    }

    public override ICheckingForUpdates ShowCheckingForUpdates()
    {
        ICheckingForUpdates result = base.ShowCheckingForUpdates();

        if (result is CheckingForUpdatesWindow window)
        {
            window.Title = Resources.SoftwareUpdate;

            // This dialog's label and Cancel button are found by their default English text rather
            // than by Name. They are replaced only if the template still shows exactly those
            // strings.
            window.Loaded += (s, e) =>
            {
                // ロケール切り替えのため手動で設定する
                TextBlock? textBlock = FindChildTextBlockByText(window, "Checking for Updates...");
                if (textBlock != null)
                {
                    textBlock.Text = Resources.CheckingForUpdates;
                }
                Button? cancelButton = FindChildByContent<Button>(window, "Cancel");
                if (cancelButton != null)
                {
                    _logger.ForDebugEvent().Message("{content}", cancelButton.Content).Log();
                    cancelButton.Content = Resources.Cancel;
                }
            };

        }
        return result;
    }

    public override void ShowUnknownInstallerFormatMessage(string downloadFileName)
    {
        // The installer file name is inserted into the localized message text.
        ShowMessageImpl(Resources.DefaultUIFactory_MessageTitle, string.Format(Resources.DefaultUIFactory_ShowUnknownInstallerFormatMessageText, downloadFileName));
    }

    public override void ShowVersionIsUpToDate()
    {
        ShowMessageImpl(Resources.DefaultUIFactory_MessageTitle, Resources.DefaultUIFactory_ShowVersionIsUpToDateMessage);
    }

    public override void ShowVersionIsSkippedByUserRequest()
    {
        ShowMessageImpl(Resources.DefaultUIFactory_MessageTitle, Resources.DefaultUIFactory_ShowVersionIsSkippedByUserRequestMessage);
    }

    public override void ShowCannotDownloadAppcast(string appcastUrl)
    {
        ShowMessageImpl(Resources.DefaultUIFactory_ErrorTitle, Resources.DefaultUIFactory_ShowCannotDownloadAppcastMessage);
    }

    /// <summary>
    /// アップデートのダイアログを表示する
    /// </summary>
    private void ShowMessageImpl(string title, string message)
    {
        // Title, icon and centered placement are set before the hook runs, so
        // ProcessWindowAfterInit sees them and can change them. _applicationIcon is the icon given
        // to the base constructor.
        var window = new MessageNotificationWindow(new MessageNotificationWindowViewModel(message))
        {
            Title = title,
            Icon = _applicationIcon,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };

        // When set, the hook receives the window and this factory before display. ShowDialog then
        // blocks until the user closes the window.
        ProcessWindowAfterInit?.Invoke(window, this);
        window.ShowDialog();
    }
}
