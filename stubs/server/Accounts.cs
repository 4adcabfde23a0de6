// The document server stand-in's users and roles, read from users.json.
using System.Text.Json;

namespace DocumentServer;

public class User
{
    public string UserId { get; set; } = "";
    public string Password { get; set; } = "";
    public string UserType { get; set; } = "";
    public string FamilyName { get; set; } = "";
    public string FirstName { get; set; } = "";
}

public class Role
{
    public string RoleId { get; set; } = "";
    public string Name { get; set; } = "";
    public string? ParentRoleId { get; set; }
    public List<string> Members { get; set; } = new();
}

public class Accounts
{
    public long StorageQuotaSize { get; set; }
    public List<User> Users { get; set; } = new();
    public List<Role> Roles { get; set; } = new();

    public Accounts()
    {
    }

    public Accounts(string path)
    {
        var loaded = JsonSerializer.Deserialize<Accounts>(File.ReadAllText(path), Json.Options)!;
        StorageQuotaSize = loaded.StorageQuotaSize;
        Users = loaded.Users;
        Roles = loaded.Roles;
    }

    public User? FindUser(string? userId) => Users.FirstOrDefault(user => user.UserId == userId);

    public Role? FindRole(string? roleId) => Roles.FirstOrDefault(role => role.RoleId == roleId);

    public bool IsMember(User user, string roleId) => FindRole(roleId)?.Members.Contains(user.UserId) == true;
}

public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
