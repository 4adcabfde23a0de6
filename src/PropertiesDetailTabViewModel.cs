/*
 * Fills the detail tab of the properties dialog from the parent's item and its info dictionary,
 * and offers lock and unlock for a file. Initialize copies the name, type, location, size, users,
 * times and lock state into display strings once; these properties raise no change notifications.
 * Lock and unlock send a single "locked" value to the server and then close the whole dialog
 * instead of updating the tab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using NLog;
using Vanara.Extensions;
using Vanara.PInvoke;

namespace home_file_manager;

/// <summary>
/// プロパティ詳細タブのメインロジッククラス
/// </summary>
public class PropertiesDetailTabViewModel : PropertiesTabViewModel
{
    /// <summary>
    /// logger
    /// </summary>
    private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public PropertiesDetailTabViewModel()
    {
        Header = "詳細";
        LockCommand = new AsyncRelayCommand<object>(LockExecute);
        UnlockCommand = new AsyncRelayCommand<object>(UnlockExecute);
    }

    /// <summary>
    /// 開いたとき初期処理
    /// </summary>
    public override Task Initialize()
    {
        // The item's name is passed for both name arguments; the resulting object supplies the
        // icon and the type text.
        var fileInfo = new FileInfo(Parent.Item.Type, Parent.Item.Name, Parent.Item.Name);

        IconImageSource = fileInfo.IconBitmap;

        FileName = Parent.Item.Name;

        FileType = fileInfo.Type;
        // Only a leading /docs is removed, so /docs/a/b is shown as /a/b.
        ParentPath = Regex.Replace(Parent.Item.ParentPath, "^/docs", "");
        // Size stays empty when the item has no size value.
        if (Parent.Item.Size is long size)
        {
            Size = ListItem.SizeToString(size, 0);
        }
        // User names are shown family name first, separated by a space.
        CreationUser = JsonUtil.Get<string>(Parent.Info, "creatorUserFamilyName") + " " + JsonUtil.Get<string>(Parent.Info, "creatorUserFirstName");
        if (Parent.Item.CreationTime is DateTime creationTime)
        {
            CreationTime = creationTime.ToString("yyyy/MM/dd HH:mm");
        }
        LastModifiedUser = JsonUtil.Get<string>(Parent.Info, "modifierUserFamilyName") + " " + JsonUtil.Get<string>(Parent.Info, "modifierUserFirstName");
        if (Parent.Item.LastModifiedTime is DateTime lastModifiedTime)
        {
            LastModifiedTime = lastModifiedTime.ToString("yyyy/MM/dd HH:mm");
        }
        // Lock state is read only when the key exists and is not null; otherwise Locked stays
        // false and LockerUser stays empty.
        if (!JsonUtil.IsNullOrNotFound(Parent.Info, "locked"))
        {
            Locked = JsonUtil.Get<bool>(Parent.Info, "locked");
            if (Locked)
            {
                LockerUser = JsonUtil.Get<string>(Parent.Info, "lockerUserFamilyName") + " " + JsonUtil.Get<string>(Parent.Info, "lockerUserFirstName");
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// タブ選択時処理
    /// </summary>
    public override Task OnSelected()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// 値を親に反映する
    /// </summary>
    public override Task<bool> OnApply()
    {
        return Task.FromResult(true);
    }

    public ImageSource? IconImageSource { get; private set; }

    public string FileName { get; set; } = string.Empty;

    public string FileType { get; private set; } = string.Empty;

    public string ParentPath { get; private set; } = string.Empty;

    public string Size { get; private set; } = string.Empty;

    public string CreationUser { get; private set; } = string.Empty;

    public string CreationTime { get; private set; } = string.Empty;

    public string LastModifiedUser { get; private set; } = string.Empty;

    public string LastModifiedTime { get; private set; } = string.Empty;

    public string LockerUser { get; private set; } = string.Empty;

    public bool Locked { get; private set; } = false;
    public string LockedText { get => Locked ? "ロック中" : ""; }

    public Visibility LockButtonVisibility
    {
        get
        {
            // The button is visible only with update permission, for items of type file, while
            // unlocked. UnlockButtonVisibility mirrors this with Locked, so at most one of the two
            // is shown.
            return Parent.AccessPermission.CanUpdate && Parent.Item.Type == "file" && !Locked
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }
    public Visibility UnlockButtonVisibility
    {
        get
        {
            return Parent.AccessPermission.CanUpdate && Parent.Item.Type == "file" && Locked
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    #region コマンド
    #region LockCommand
    /// <summary>
    /// LockCommand
    /// </summary>
    public ICommand LockCommand { get; private set; }

    /// <summary>
    /// LockExecute
    /// </summary>
    public async Task LockExecute(object? parameter)
    {
        try
        {
            var item = Parent.Item;
            // The value is sent as the string "true", not as a boolean.
            await item.Service.Client.ApiPutInfo(item.ApiType, item.Path, new Dictionary<string, object>
            {
                ["locked"] = "true"
            });

            // On success the dialog is closed rather than refreshed, so Locked is never updated
            // here. If the request throws, the close is skipped and the dialog stays open with an
            // alert.
            await Parent.CloseExecute(Parent.OwnerWindow);
        }
        catch (Exception ex)
        {
            _logger.ForErrorEvent().Exception(ex).Log();
            Alert($"ロック操作が失敗しました: {ex.Message}");
        }
    }
    #endregion

    #region UnlockCommand
    /// <summary>
    /// UnlockCommand
    /// </summary>
    public ICommand UnlockCommand { get; private set; }

    /// <summary>
    /// UnlockExecute
    /// </summary>
    public async Task UnlockExecute(object? parameter)
    {
        try
        {
            var item = Parent.Item;
            // Mirrors LockExecute with the string "false": the dialog closes on success, and on
            // failure it shows an alert and stays open.
            await item.Service.Client.ApiPutInfo(item.ApiType, item.Path, new Dictionary<string, object>
            {
                ["locked"] = "false"
            });

            await Parent.CloseExecute(Parent.OwnerWindow);
        }
        catch (Exception ex)
        {
            _logger.ForErrorEvent().Exception(ex).Log();
            Alert($"アンロック操作が失敗しました: {ex.Message}");
        }
    }
    #endregion
    #endregion
}
