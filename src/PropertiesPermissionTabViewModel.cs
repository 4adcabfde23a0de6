/*
 * Edits direct permissions (create, read, update, delete, administer) per role or user on the
 * shown item, as a tab loaded on first selection. Load keeps a displayed list and a snapshot
 * parsed separately from the same JSON. Derived entries that grant nothing are dropped, and
 * derived entries that grant rights are shown. Apply diffs the two lists by role/user type and id
 * into put and delete requests, sends them, and reloads. Picking a role or user already listed as
 * derived turns that entry into a direct one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using NLog;

namespace home_file_manager;

public class PropertiesPermissionTabViewModel : PropertiesTabViewModel
{
    public ObservableCollection<PermissionItem> Permissions { get; } = new();

    /// <summary>
    /// Snapshot of the last load. It shares RoleUser objects with Permissions, but its flags are
    /// never edited by the UI.
    /// </summary>
    private readonly List<PermissionItem> _originalPermissions = new();

    /// <summary>
    /// Set after the first Load. It keeps the add command disabled so an entry cannot be added and
    /// then cleared by the load.
    /// </summary>
    private bool _isLoaded = false;

    public PropertiesPermissionTabViewModel()
    {
        Header = "権限設定";

        AddCommand = new AsyncRelayCommand<object>(AddExecute, AddCanExecute);
    }

    public override Task Initialize()
    {
        return Task.CompletedTask;
    }

    public override async Task OnSelected()
    {
        // Later selections skip the fetch and keep unsaved edits.
        if (IsFirstSelected)
        {
            IsFirstSelected = false;
            await Load();
            _isLoaded = true;
            AddCommand!.RaiseCanExecuteChanged();
        }
    }

    private async Task Load()
    {
        // Clearing both lists lets OnApply reuse this method as the reload.
        _originalPermissions.Clear();
        Permissions.Clear();

        var jsonPermissions = JsonUtil.GetArray(await Parent!.Item!.Service!.Client!
            .ApiGetPermissions(Parent.Item.ApiType!, Parent.Item.Path!), "permissions");
        foreach (var jsonPermission in jsonPermissions)
        {
            var permission = new PermissionItem(JsonUtil.ConvToObject(jsonPermission!));
            // Derived entries that grant no right at all are dropped on load; derived entries that
            // grant rights are shown.
            if (permission.IsOnlyDerivedChecked())
            {
                continue;
            }
            if (permission.RoleUserType == "role")
            {
                permission.RoleUser = await Parent.Tree!.FindRoleById(permission.RoleUserId!);
            }
            else if (permission.RoleUserType == "user")
            {
                permission.RoleUser = await Parent.Tree!.FindUserById(permission.RoleUserId!);
            }
            Permissions.Add(permission);
            // A separate parse keeps the snapshot's flags apart from the displayed item's.
            var original = new PermissionItem(JsonUtil.ConvToObject(jsonPermission!))
            {
                RoleUser = permission.RoleUser
            };
            _originalPermissions.Add(original);
        }
    }

    /// <summary>
    /// Example: role R is listed only as derived. Picking R sets Derived to false on that same
    /// item. CollectOperations then finds the original R derived and puts R with the item's current
    /// flags. Picking a role or user not yet listed adds a new item instead.
    /// </summary>
    private void FindOrAddPermission(RoleUserItem roleUser)
    {
        var permission = FindByRoleUser(Permissions, roleUser);
        if (permission == null)
        {
            Permissions.Add(new PermissionItem(roleUser));
        }
        else if (permission.Derived)
        {
            permission.Derived = false;
        }
    }

    /// <summary>
    /// Linear search on Type and Id that returns the first match. Items without a RoleUser never
    /// match.
    /// </summary>
    private static PermissionItem? FindByRoleUser(IList<PermissionItem> permissions, RoleUserItem roleUser)
    {
        foreach (var permission in permissions)
        {
            if (permission.RoleUser?.Type == roleUser.Type && permission.RoleUser.Id == roleUser.Id)
            {
                return permission;
            }
        }
        return null;
    }

    /// <summary>
    /// Derived entries, and those of a type other than role or user, are skipped on both sides. An
    /// original direct entry that is now missing or derived is deleted. A current direct entry that
    /// is new, was derived or differs is put.
    /// </summary>
    private void CollectOperations(
        List<PermissionItem> putTargets, List<PermissionItem> deleteTargets)
    {
        foreach (var permission in Permissions)
        {
            if (permission.Derived || permission.RoleUser == null)
            {
                continue;
            }

            var original = FindByRoleUser(_originalPermissions, permission.RoleUser!);
            // A put sends the whole flag set, so it covers both new entries and changed ones.
            if (original == null || original.Derived || !original.IsSamePermission(permission))
            {
                putTargets.Add(permission);
            }
        }
        foreach (var original in _originalPermissions)
        {
            if (original.Derived || original.RoleUser == null)
            {
                continue;
            }

            var permission = FindByRoleUser(Permissions, original.RoleUser!);
            if (permission == null || permission.Derived)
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
        var putTargets = new List<PermissionItem>();
        var deleteTargets = new List<PermissionItem>();
        CollectOperations(putTargets, deleteTargets);

        // No changes: true lets the next tab apply.
        if (putTargets.Count > 0 || deleteTargets.Count > 0)
        {
            try
            {
                // All puts are sent before any delete. An exception stops the remaining requests,
                // and earlier ones stay applied.
                foreach (var putTarget in putTargets)
                {
                    await Parent!.Item!.Service!.Client!.ApiPutPermission(Parent.Item.ApiType!, Parent.Item.Path!,
                        putTarget.RoleUser!.Type!, putTarget.RoleUser.Id!,
                        new()
                        {
                            { "canCreate", BoolToString(putTarget.CanCreate) },
                            { "canRead", BoolToString(putTarget.CanRead) },
                            { "canUpdate", BoolToString(putTarget.CanUpdate) },
                            { "canDelete", BoolToString(putTarget.CanDelete) },
                            { "canAdminister", BoolToString(putTarget.CanAdminister) }
                        });
                }
                foreach (var deleteTarget in deleteTargets)
                {
                    await Parent!.Item!.Service!.Client!.ApiDeletePermission(Parent.Item.ApiType!, Parent.Item.Path!,
                        deleteTarget.RoleUser!.Type!, deleteTarget.RoleUser.Id!);
                }
            }
            catch (Exception ex)
            {
                _logger.ForErrorEvent().Exception(ex).Log();
                Alert("権限の設定を更新できませんでした。" + ex.Message);
            }
            // Reloads after success or failure. Returning false keeps the window open, showing the
            // server's current state.
            await Load();
            return false;
        }
        return true;
    }

    public AsyncRelayCommand<object>? AddCommand { get; }

    private async Task AddExecute(object? parameter)
    {
        // The picker shows the shared tree, whose roots are loaded first.
        await Parent!.Tree!.LoadRootItemsIfNeeded();
        var window = new RoleUserTreeWindow(Parent.Tree!);
        if (window.ShowDialog() == true && window.SelectedItem != null)
        {
            _logger.ForDebugEvent().Message("{name}", window.SelectedItem.Name).Log();
            FindOrAddPermission(window.SelectedItem);
        }
    }

    private bool AddCanExecute(object? parameter)
    {
        return _isLoaded;
    }
}
