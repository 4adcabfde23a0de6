/*
 * Creates a guest share for the selected files. ShareItem wraps a FileSystemItem to give a list
 * its icon, name and formatted size. ShareViewModel gathers recipients, a message, an access key
 * and an expiry date, and recomputes its Enabled flags whenever EmailAddresses or AccessKey
 * changes. Apply validates those inputs, builds a form-style parameter string, and posts it
 * through the client of the first item's service. On success it shows a summary dialog with either
 * a download link or a notice that mail was sent.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace home_file_manager
{
    public class ShareItem
    {
        public FileSystemItem Item { get; }
        public System.Windows.Media.Imaging.BitmapSource IconBitmap => Item?.Info?.IconBitmap;
        public string Name => Item?.Name;
        /// <summary>
        /// Only a long Size is formatted; a null item or a Size that is not a long gives an empty
        /// string.
        /// </summary>
        public string Size => Item?.Size is long v ? ListItem.SizeToString(v, 0) : string.Empty;

        public ShareItem(FileSystemItem item)
        {
            Item = item;
        }
    }

    public class ShareViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private string _emailAddresses = string.Empty;
        private string _accessKey = string.Empty;

        #region INotifyPropertyChanged

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChanged

        public ObservableCollection<ShareItem> Items { get; } = new ObservableCollection<ShareItem>();

        public string EmailAddresses
        {
            get
            {
                return _emailAddresses;
            }
            set
            {
                if (_emailAddresses != value)
                {
                    _emailAddresses = value;
                    OnPropertyChanged(nameof(EmailAddresses));
                    OnPropertyChanged(nameof(MessageEnabled));
                    OnPropertyChanged(nameof(SendAccessKeyEnabled));
                }
            }
        }

        public string Message { get; set; }

        /// <summary>
        /// Recomputed from EmailAddresses, which is why its setter also raises this name.
        /// </summary>
        public bool MessageEnabled => EmailAddresses.Length > 0;

        public string AccessKey
        {
            get
            {
                return _accessKey;
            }
            set
            {
                if (_accessKey != value)
                {
                    _accessKey = value;
                    OnPropertyChanged(nameof(AccessKey));
                    OnPropertyChanged(nameof(SendAccessKeyEnabled));
                }
            }
        }

        public bool SendAccessKey { get; set; }

        /// <summary>
        /// The access key can be mailed only when there are addresses and a non-empty key.
        /// </summary>
        public bool SendAccessKeyEnabled => EmailAddresses.Length > 0 && AccessKey.Length > 0;
        
        /// <summary>
        /// The date picker range runs from today to 14 days ahead, with 3 days ahead preselected,
        /// all fixed when the object is constructed.
        /// </summary>
        public DateTime DisplayDateStart { get; set; }
        public DateTime DisplayDateEnd { get; set; }
        public DateTime? SelectedDateTime { get; set; }

        public ShareViewModel()
        {
            var today = DateTime.Today;
            DisplayDateStart = today;
            DisplayDateEnd = today.AddDays(14);
            SelectedDateTime = today.AddDays(3);
        }

        private void Alert(string message, string title)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public async Task<bool> Apply()
        {
            var emailAddresses = new List<string>();
            // Splits on commas and newlines, dropping empty pieces; a whitespace-only piece such
            // as the middle of "a@b, ,c@d" trims to "" and fails the check below.
            foreach (var address in EmailAddresses.Split(new string[] { ",", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Exactly one '@' with text on both sides: "a@b" passes and "a@b@c" fails. Trim
                // also removes a "\r" left over from CRLF input.
                var match = Regex.Match(address.Trim(), "^([^@]+@[^@]+)$");
                if (!match.Success || match.Groups[1].Value.Length > 256)
                {
                    Alert("メールアドレスの指定が不正です。", "バリデーションエラー");
                    return false;
                }
                emailAddresses.Add(match.Groups[1].Value);
            }

            // Counted after every address has passed, so 21 well-formed addresses are still
            // rejected.
            if (emailAddresses.Count > 20)
            {
                Alert("メールアドレスの指定は最大20個までです。", "バリデーションエラー");
                return false;
            }

            // Items must not be empty, since First throws otherwise; the first item's client is
            // used for every path in the share.
            var client = Items.First().Item.Service.Client;
            // These two flags on the client decide whether recipients and an access key are
            // required.
            if (client.ShareConfigEmail && emailAddresses.Count == 0)
            {
                Alert("共有したい相手のメールアドレスを入力してください。", "バリデーションエラー");
                return false;
            }

            if (client.ShareConfigAccessKey && AccessKey.Length == 0)
            {
                Alert("アクセスキーを入力してください。", "バリデーションエラー");
                return false;
            }

            if (SelectedDateTime is DateTime date)
            {
                // The allowed range is recomputed from today's date here, so it can differ from
                // DisplayDateStart if the day changed after the view model was created.
                var begin = DateTime.Today;
                var end = DateTime.Today.AddDays(14);
                _logger.ForDebugEvent().Message("{date} {begin} {end}", date, begin, end).Log();
                if (!(begin <= date && date <= end))
                {
                    Alert("日付の範囲指定が正しくありません。", "バリデーションエラー");
                    return false;
                }
            }
            else
            {
                Alert("日付の指定が正しくありません。", "バリデーションエラー");
                return false;
            }

            #region Parameters for the share post API

            var sb = new StringBuilder();
            // repository comes first, so every later parameter can start with '&'.
            sb.Append("repository=0");
            foreach (var item in this.Items)
            {
                // Removes a leading "/docs" prefix: "/docs/a.txt" becomes "/a.txt", and paths
                // without it are sent unchanged.
                var path = Regex.Replace(item.Item.Path, "^/docs", "");
                sb.Append("&path=").Append(Uri.EscapeDataString(path));
            }
            foreach (var address in emailAddresses)
            {
                sb.Append("&mailAddress=").Append(Uri.EscapeDataString(address));
            }
            sb.Append("&text=").Append(Uri.EscapeDataString(Message ?? string.Empty));
            if (SelectedDateTime is DateTime dateTime)
            {
                // The share expires at the last second of the chosen local day: a chosen date D at
                // 00:00 becomes D 23:59:59, which is converted to UTC and sent with a 'Z' suffix.
                var datetimeEnd = dateTime.AddDays(1);
                var datetimeExpire = datetimeEnd.AddSeconds(-1);
                _logger.ForDebugEvent().Message("expire {expire} {expire}", datetimeExpire.ToString("yyyy-MM-dd'T'HH:mm:ss"), datetimeExpire.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")).Log();
                sb.Append("&expire=").Append(Uri.EscapeUriString(datetimeExpire.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")));
            }
            if (AccessKey.Length > 0)
            {
                sb.Append("&accessKey=").Append(Uri.EscapeDataString(AccessKey));
            }
            // Always sent, even when no access key was entered.
            sb.Append("&sendAccessKey=").Append(SendAccessKey ? "true" : "false");
            #endregion Parameters for the share post API

            string shareId;
            try
            {
                var response = await client.ApiPostShare(sb.ToString());
                // A failed post or a response without a readable shareId both end in the catch
                // below.
                shareId = JsonUtil.Get<string>(response, "shareId");
                _logger.ForDebugEvent().Message("{shareId}", shareId).Log();
            }
            catch (Exception e)
            {
                _logger.ForErrorEvent().Exception(e).Log();
                Alert($"ゲスト共有の作成が失敗しました: {e.Message}", "エラー");
                return false;
            }

            sb.Clear();
            if (emailAddresses.Count > 0)
            {
                sb.Append("登録メールアドレスにファイルダウンロード情報を送信しました。\n");
            }
            else
            {
                sb.Append("以下のダウンロード専用URLをご案内ください。\n");
                sb.Append($"https://share.example/homebox/document/file/share/download?shareId={shareId}\n");
            }
            sb.Append("\n");
            sb.Append("共有したファイルの移動・削除・ファイル名変更はおこなわないでください。\n");
            sb.Append($"有効期限: {SelectedDateTime?.ToString("yyyy/MM/dd")}\n");
            // The key is shown only when it was not mailed, meaning either there are no recipients
            // or SendAccessKey is off.
            if (emailAddresses.Count == 0 || !SendAccessKey)
            {
                if (AccessKey.Length > 0)
                {
                    sb.Append($"アクセスキー: {AccessKey}\n");
                }
            }
            await DialogUtil.ShowMessageBox("共有完了", "ファイルの共有が完了しました。", sb.ToString(), true);

            return true;
        }
    }
}
