using System.Collections.Generic;

namespace home_file_manager;

/// <summary>
/// One entry of the cloud trash list, read from an item of the trashes response.
/// </summary>
public class TrashItem
{
    public string Id { get; }

    /// <summary>
    /// The API's item type ("file" or "folder"), sent back with Id to restore or purge the entry.
    /// </summary>
    public string ApiType { get; }

    public string Path { get; }

    public TrashItem(Dictionary<string, object> that)
    {
        Id = JsonUtil.Get<string>(that, "id");
        ApiType = JsonUtil.Get<string>(that, "type");
        Path = JsonUtil.Get<string>(that, "path");
    }
}
