using System.Collections;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace home_file_manager;

/// <summary>
/// The server's roles, each with its child roles and its users, loaded level by level for the
/// role and user picker of the permission and notification tabs.
/// </summary>
public class RoleUserTree
{
    public Client Client { get; set; } = null!;

    /// <summary>
    /// The roles without a parent role.
    /// </summary>
    public ObservableCollection<RoleUserItem> RootItems { get; } = new();

    public async Task LoadRootItemsIfNeeded()
    {
        if (RootItems.Count == 0)
        {
            AddItems(RootItems, "role", JsonUtil.GetArray(await Client.ApiGetRoles(null), "roles"));
        }
    }

    /// <summary>
    /// Replaces items with the child roles and then the users of the role parentId.
    /// </summary>
    public async Task LoadItems(string parentId, ObservableCollection<RoleUserItem> items)
    {
        var roles = JsonUtil.GetArray(await Client.ApiGetRoles(parentId), "roles");
        var users = JsonUtil.GetArray(await Client.ApiGetRoleUsers(parentId), "users");
        items.Clear();
        AddItems(items, "role", roles);
        AddItems(items, "user", users);
    }

    public async Task<RoleUserItem> FindRoleById(string id)
    {
        return new RoleUserItem(this, "role", (await Client.ApiGetRole(id))!);
    }

    public async Task<RoleUserItem> FindUserById(string id)
    {
        return new RoleUserItem(this, "user", (await Client.ApiGetUser(id))!);
    }

    private void AddItems(ObservableCollection<RoleUserItem> items, string type, IEnumerable jsonItems)
    {
        foreach (var jsonItem in jsonItems)
        {
            items.Add(new RoleUserItem(this, type, JsonUtil.ConvToObject(jsonItem)!));
        }
    }
}
