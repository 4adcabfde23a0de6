/*
 * Holds five access flags, set directly or read from a JSON dictionary by key. CanReadAdminister
 * is derived from them and is true only when both CanRead and CanAdminister are true.
 */
using System.Collections.Generic;

namespace home_file_manager;

/// <summary>
/// 権限情報クラス
/// </summary>
public class Permission
{
    public bool CanCreate { get; set; } = default!;

    public bool CanRead { get; set; } = default!;

    public bool CanUpdate { get; set; } = default!;

    public bool CanDelete { get; set; } = default!;

    public bool CanAdminister { get; set; } = default!;
    public bool CanReadAdminister { get => CanRead && CanAdminister; }

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public Permission()
    {

    }

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public Permission(Dictionary<string, object> that)
    {
        // Each key is the camelCase form of its property name.
        CanCreate = JsonUtil.Get<bool>(that, "canCreate");
        CanRead = JsonUtil.Get<bool>(that, "canRead");
        CanUpdate = JsonUtil.Get<bool>(that, "canUpdate");
        CanDelete = JsonUtil.Get<bool>(that, "canDelete");
        CanAdminister = JsonUtil.Get<bool>(that, "canAdminister");
    }
}
