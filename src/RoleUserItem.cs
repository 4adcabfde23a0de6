/*
 * Node of the role/user tree shown by the picker dialog. A role node starts with one placeholder
 * child so the tree draws it as expandable. The first expansion calls OnExpanded, which asks the
 * owning tree to load the real children into Items. User nodes have no children. IsSelected raises
 * change notification for two-way binding.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using NLog;

namespace home_file_manager;

public class RoleUserItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private readonly RoleUserTree? _tree;

    public string Type { get; }

    public string Icon
    {
        get
        {
            // One fixed character per type. Any other type, including the placeholder's, gets the
            // third.
            return Type switch
            {
                "role" => "\uE716",
                "user" => "\uE77B",
                _ => "\uF16A",
            };
        }
    }

    public string Id { get; }

    public string? ParentId { get; }

    public string Name { get; }

    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }
    }

    public ObservableCollection<RoleUserItem> Items { get; } = new();

    /// <summary>
    /// Placeholder child. It is the only node built without a tree, which is how IsDummy recognises
    /// it.
    /// </summary>
    private RoleUserItem()
    {
        Type = "dummy";
        Name = "ロード中";
    }

    public RoleUserItem(RoleUserTree tree, string type, Dictionary<string, object?> that)
    {
        _tree = tree;
        Type = type;
        if (Type == "role")
        {
            Id = JsonUtil.Get<string>(that, "roleId");
            // ParentId is read only when the key exists and is not null; otherwise it stays null.
            if (!JsonUtil.IsNullOrNotFound(that, "parentRoleId"))
            {
                ParentId = JsonUtil.Get<string>(that, "parentRoleId");
            }
            Name = JsonUtil.Get<string>(that, "name");
            // The placeholder makes the role expandable before its children are fetched.
            Items.Add(new RoleUserItem());
        }
        else if (Type == "user")
        {
            Id = JsonUtil.Get<string>(that, "userId");
            Name = JsonUtil.Get<string>(that, "familyName") + " " + JsonUtil.Get<string>(that, "firstName");
        }
    }

    private bool IsDummy()
    {
        return _tree == null && Type == "dummy";
    }

    public async Task OnExpanded()
    {
        // Loads only while the placeholder is the sole child, so collapsing and expanding again
        // does not fetch a second time.
        if (Type == "role" && Items.Count == 1 && Items.First().IsDummy())
        {
            await _tree!.LoadItems(Id, Items);
        }
    }

    public Task OnCollapsed()
    {
        return Task.CompletedTask;
    }
}
