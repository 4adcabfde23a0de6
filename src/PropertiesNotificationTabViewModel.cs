/*
 * Edits the update notifications that each role or user gets for the item shown in the properties
 * window. Data is fetched the first time the tab is selected. Load fills Notifications for
 * binding, plus a snapshot list parsed separately from the same JSON. On apply, CollectOperations
 * compares the two lists by role/user type and id and turns the differences into put and delete
 * requests. After those are sent, the tab reloads from the server. The add command is disabled
 * until the first load finishes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using NLog;

namespace home_file_manager;

public class PropertiesNotificationTabViewModel : PropertiesTabViewModel
{
    public ObservableCollection<NotificationItem> Notifications { get; } = new();

    /// <summary>
    /// Server state as last loaded. Each entry is a separate object from its displayed counterpart
    /// but shares the same RoleUser, so edits in the UI never reach this list.
    /// </summary>
    private readonly List<NotificationItem> _originalNotifications = new();

    /// <summary>
    /// Set after the first Load. Without this gate, an entry added before loading would be wiped by
    /// Load's Clear.
    /// </summary>
    private bool _isLoaded = false;

    public PropertiesNotificationTabViewModel()
    {
        Header = "更新通知";

        AddCommand = new AsyncRelayCommand<object>(AddExecute, AddCanExecute);
    }

    public override Task Initialize()
    {
        return Task.CompletedTask;
    }

    public override async Task OnSelected()
    {
        // Only the first selection fetches; later selections keep the in-memory edits.
        if (IsFirstSelected)
        {
            IsFirstSelected = false;
            await Load();
            _isLoaded = true;
            // Raised so the bound button reads AddCanExecute again now that _isLoaded is true.
            AddCommand!.RaiseCanExecuteChanged();
        }
    }

    private async Task Load()
    {
        // Both lists are cleared here, so the same method also serves as the reload after apply.
        _originalNotifications.Clear();
        Notifications.Clear();

        var jsonNotifications = JsonUtil.GetArray(await Parent!.Item!.Service!.Client!
            .ApiGetNotifications(Parent.Item.ApiType!, Parent.Item.Path!), "notifications");
        foreach (var jsonNotification in jsonNotifications)
        {
            var notification = new NotificationItem(JsonUtil.ConvToObject(jsonNotification!));
            // Types other than "role" and "user" leave RoleUser unset; such entries are shown but
            // never matched or sent.
            if (notification.RoleUserType == "role")
            {
                notification.RoleUser = await Parent.Tree!.FindRoleById(notification.RoleUserId!);
            }
            else if (notification.RoleUserType == "user")
            {
                notification.RoleUser = await Parent.Tree!.FindUserById(notification.RoleUserId!);
            }
            Notifications.Add(notification);
            // Parsed a second time instead of reusing notification, so toggling boxes on the
            // displayed item does not change the snapshot the diff compares against.
            var original = new NotificationItem(JsonUtil.ConvToObject(jsonNotification!))
            {
                RoleUser = notification.RoleUser
            };
            _originalNotifications.Add(original);
        }
    }

    /// <summary>
    /// Linear search matching both Type and Id, returning the first hit. Entries whose RoleUser is
    /// null never match.
    /// </summary>
    private static NotificationItem? FindByRoleUser(IList<NotificationItem> notifications, RoleUserItem roleUser)
    {
        foreach (var notification in notifications)
        {
            if (notification.RoleUser?.Type == roleUser.Type && notification.RoleUser.Id == roleUser.Id)
            {
                return notification;
            }
        }
        return null;
    }

    private void FindOrAddNotification(RoleUserItem roleUser)
    {
        var notification = FindByRoleUser(Notifications, roleUser);
        // An entry already listed for this role or user is left as is, so picking it again adds no
        // duplicate.
        if (notification == null)
        {
            Notifications.Add(new NotificationItem(roleUser));
        }
    }

    /// <summary>
    /// Entries with no box checked count as absent on both sides, and entries without a RoleUser
    /// are skipped. Example: the snapshot has user X with only whenUpdated checked, and the user
    /// unchecks it. The first loop skips X because it is now none-checked. The second loop finds X
    /// checked in the snapshot but none-checked now, so X goes to deleteTargets. Changing X to
    /// whenCreated instead fails IsSameNotification and puts X.
    /// </summary>
    private void CollectOperations(
        List<NotificationItem> putTargets, List<NotificationItem> deleteTargets)
    {
        foreach (var notification in Notifications)
        {
            if (notification.IsNoneChecked() || notification.RoleUser == null)
            {
                continue;
            }

            var original = FindByRoleUser(_originalNotifications, notification.RoleUser!);
            if (original == null || original.IsNoneChecked() || !original.IsSameNotification(notification))
            {
                putTargets.Add(notification);
            }
        }
        foreach (var original in _originalNotifications)
        {
            if (original.IsNoneChecked() || original.RoleUser == null)
            {
                continue;
            }

            var notification = FindByRoleUser(Notifications, original.RoleUser!);
            if (notification == null || notification.IsNoneChecked())
            {
                deleteTargets.Add(original);
            }
        }
    }

    private static readonly Logger _logger =
        NLog.LogManager.GetCurrentClassLogger();

    private static string BoolToString(bool v)
    {
        return (v) ? "true" : "false";
    }

    public override async Task<bool> OnApply()
    {
        var putTargets = new List<NotificationItem>();
        var deleteTargets = new List<NotificationItem>();
        CollectOperations(putTargets, deleteTargets);

        // With no changes, true lets ApplyCloseExecute move on to the next tab.
        if (putTargets.Count > 0 || deleteTargets.Count > 0)
        {
            // An exception ends both loops at that point. Requests already sent stay applied.
            try
            {
                foreach (var putTarget in putTargets)
                {
                    await Parent!.Item!.Service!.Client!.ApiPutNotification(Parent.Item.ApiType!, Parent.Item.Path!,
                        putTarget.RoleUser!.Type!, putTarget.RoleUser.Id!,
                        new()
                        {
                            { "whenCreated", BoolToString(putTarget.WhenCreated) },
                            { "whenUpdated", BoolToString(putTarget.WhenUpdated) },
                            { "whenDeleted", BoolToString(putTarget.WhenDeleted) },
                        });
                }
                foreach (var deleteTarget in deleteTargets)
                {
                    await Parent!.Item!.Service!.Client!.ApiDeleteNotification(Parent.Item.ApiType!, Parent.Item.Path!,
                        deleteTarget.RoleUser!.Type!, deleteTarget.RoleUser.Id!);
                }
            }
            catch (Exception ex)
            {
                _logger.ForErrorEvent().Exception(ex).Log();
                Alert("更新通知の設定を更新できませんでした。" + ex.Message);
            }
            // Reloads whether the requests succeeded or not, so the tab shows what the server now
            // holds. Returning false stops ApplyCloseExecute, so the window stays open.
            await Load();
            return false;
        }
        return true;
    }

    public AsyncRelayCommand<object>? AddCommand { get; }

    private async Task AddExecute(object? parameter)
    {
        // The tree's root items are loaded before the picker opens on that same tree.
        await Parent!.Tree!.LoadRootItemsIfNeeded();
        var window = new RoleUserTreeWindow(Parent.Tree!);
        // Only a confirmed dialog with a selection adds an entry.
        if (window.ShowDialog() == true && window.SelectedItem != null)
        {
            _logger.ForDebugEvent().Message("{name}", window.SelectedItem.Name).Log();
            FindOrAddNotification(window.SelectedItem);
        }
    }

    private bool AddCanExecute(object? parameter)
    {
        return _isLoaded;
    }
}
