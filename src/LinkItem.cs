/*
 * A saved link is stored as Base64 of UTF-8 JSON, so a list of links fits into a StringCollection.
 * Find decodes each entry in turn, matches on drive type, drive name, item type and item path, and
 * can remove or rename the first match in place.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;

namespace home_file_manager
{
    public class LinkItem
    {
        public string DriveType { get; set; }
        public string DriveName { get; set; }
        public string ItemType { get; set; }
        public string ItemPath { get; set; }
        public string ItemName
        {
            get
            {
                // Accepts either slash and ignores trailing ones: "C:\a\b\" gives "b", and a path
                // without any separator is returned whole.
                var match = Regex.Match(ItemPath, @"[\\/]+([^\\/]+)[\\/]*$");
                if (!match.Success)
                {
                    return ItemPath;
                }

                return match.Groups[1].Value;
            }
        }
        public string Name { get; set; }
        public DateTime Time { get; set; }

        public string Encode()
        {
            // Time is stored as ticks, so its DateTimeKind is not kept, and decoding yields an
            // Unspecified value.
            string json = JsonUtil.Encode(new Dictionary<string, object>
            {
                { "driveType", DriveType },
                { "driveName", DriveName },
                { "itemType", ItemType },
                { "itemPath", ItemPath },
                { "name", Name },
                { "time", Time.Ticks },
            });

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        }
        public static LinkItem Decode(string text)
        {
            // Invalid Base64 throws FormatException and a missing key throws KeyNotFoundException,
            // so one corrupt entry stops a Find scan.
            var json = JsonUtil.DecodeAsObject(Encoding.UTF8.GetString(Convert.FromBase64String(text)));
            return new LinkItem
            {
                DriveType = JsonUtil.Get<string>(json, "driveType"),
                DriveName = JsonUtil.Get<string>(json, "driveName"),
                ItemType = JsonUtil.Get<string>(json, "itemType"),
                ItemPath = JsonUtil.Get<string>(json, "itemPath"),
                Name = JsonUtil.Get<string>(json, "name"),
                Time = new DateTime(JsonUtil.Get<long>(json, "time"))
            };
        }

        /// <summary>
        /// Only the first match is acted on; remove takes precedence over rename, and null is
        /// returned when nothing matches.
        /// </summary>
        public static LinkItem Find(StringCollection texts, string driveType, string driveName, string itemType, string itemPath, bool remove = false, string rename = null)
        {
            for (var index = 0; index < texts.Count; index++)
            {
                var text = texts[index];
                var linkItem = LinkItem.Decode(text);
                if (driveType == linkItem.DriveType && driveName == linkItem.DriveName && itemType == linkItem.ItemType && itemPath == linkItem.ItemPath)
                {
                    if (remove)
                    {
                        texts.RemoveAt(index);
                    }
                    else
                    if (rename != null)
                    {
                        linkItem.Name = rename;
                        // Re-encoding writes the new display name back while keeping the other
                        // fields.
                        texts[index] = linkItem.Encode();
                    }

                    return linkItem;
                }
            }

            return null;
        }
        public static LinkItem Remove(StringCollection texts, string driveType, string driveName, string itemType, string itemPath)
        {
            return Find(texts, driveType, driveName, itemType, itemPath, true);
        }
        public static LinkItem Rename(StringCollection texts, string driveType, string driveName, string itemType, string itemPath, string name)
        {
            return Find(texts, driveType, driveName, itemType, itemPath, false, name);
        }
    }
}
