/*
 * Converts one revision's JSON object into ready-to-display strings for a revision list.
 */
using System.Collections.Generic;

namespace home_file_manager;

public class RevisionItem
{
    public RevisionItem(Dictionary<string, object?> that)
    {
        RevisionNumber = JsonUtil.Get<string>(that, "revisionNumber");
        // The modifier name is family name, a space, then first name.
        ModifierUser = JsonUtil.Get<string>(that, "modifierUserFamilyName") + " " +
            JsonUtil.Get<string>(that, "modifierUserFirstName");
        // If decoding yields null, ModifiedTime stays empty. Otherwise it is formatted as
        // year/month/day with a 24-hour time.
        if (DateTimeUtil.Decode(JsonUtil.Get<string>(that, "modifiedTime")) is { } t)
        {
            ModifiedTime = t.ToString("yyyy/MM/dd HH:mm:ss");
        }
        FileSize = ListItem.SizeToString(JsonUtil.Get<long>(that, "fileSize"), 0);
    }

    public string RevisionNumber { get; set; } = string.Empty;
    public string ModifierUser { get; set; } = string.Empty;
    public string ModifiedTime { get; set; } = string.Empty;
    public string FileSize { get; set; } = string.Empty;
}
