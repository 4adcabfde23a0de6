/*
 * Turns one audit record, given as a string-keyed dictionary, into three display strings: a
 * localized operation label, the operation time and the operator's full name.
 */
using System.Collections.Generic;

namespace home_file_manager
{
    public class AuditItem
    {
        public string Operation { get; } = string.Empty;
        public string OperatedTime { get; } = string.Empty;
        public string OperatorUser { get; } = string.Empty;

        public AuditItem(Dictionary<string, object> that)
        {
            Operation = TranslateOperation(
                JsonUtil.Get<string>(that, "operation"));

            var decodedTime = DateTimeUtil.Decode(
                JsonUtil.Get<string>(that, "operatedTime"));
            // When the time cannot be decoded, OperatedTime stays empty.
            if (decodedTime != null)
            {
                OperatedTime = decodedTime.Value.ToString("yyyy/MM/dd HH:mm:ss");
            }

            // Family name, a space, then first name.
            OperatorUser = JsonUtil.Get<string>(that, "operatorUserFamilyName") + " " +
                JsonUtil.Get<string>(that, "operatorUserFirstName");
        }

        /// <summary>
        /// Maps each known operation keyword to a Japanese label; any other value, null included,
        /// yields the fallback label in the last arm.
        /// </summary>
        private static string TranslateOperation(string source)
        {
            return source switch
            {
                "create" => "作成",
                "get" => "閲覧",
                "delete" => "削除",
                "update" => "更新",
                "lock" => "ロック",
                "unlock" => "ロック解除",
                "revision" => "版の変更",
                "copy" => "コピー",
                "move" => "移動",
                "purge" => "消去",
                "restore" => "復元",
                "revert" => "版を戻す",
                "comment" => "コメント",
                _ => "不明",
            };
        }
    }
}
