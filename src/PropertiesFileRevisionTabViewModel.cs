/*
 * Backs the revision-management tab of a properties dialog. It reads the item's revision settings
 * from Parent.Info into bindable properties, lists the revisions on first selection, and writes
 * changed settings back on OK. Initialize fills the properties and snapshots them through Save.
 * OnApply builds the same dictionary again and calls ApiPutInfo only when it differs from that
 * snapshot. Save and Initialize must agree on the keys and on the codes 'size', 'duration' and
 * empty for no limit.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace home_file_manager
{
    public class PropertiesFileRevisionTabViewModel : PropertiesTabViewModel
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>保存時の状態</summary>
        private Dictionary<string, object>? _save = null;

        public PropertiesFileRevisionTabViewModel() : base()
        {
            this.Header = "版の管理";

            // Both pickers offer 1 to 100. The size labels are bare numbers, and the duration
            // labels add the 日 suffix, e.g. ("3日", 3).
            for (var i = 1; i <= 100; i++)
            {
                this.RevisionRetentionSizeOptions.Add(Tuple.Create($"{i}", i));
                this.RevisionRetentionDurationOptions.Add(Tuple.Create($"{i}日", i));
            }
        }

        /// <summary>
        /// 版管理の有無
        /// </summary>
        public RevisionControlledEnum RevisionControlled
        {
            get => this._revisionControlled;
            set { if (_revisionControlled != value) { _revisionControlled = value; OnPropertyChanged(nameof(RevisionControlled)); } }
        }
        private RevisionControlledEnum _revisionControlled;

        public RevisionRetentionLimitTypeEnum RevisionRetentionLimitType
        {
            get => this._revisionRetentionLimitType;
            set { if (_revisionRetentionLimitType != value) { _revisionRetentionLimitType = value; OnPropertyChanged(nameof(RevisionRetentionLimitType)); } }
        }
        private RevisionRetentionLimitTypeEnum _revisionRetentionLimitType;
        /// <summary>
        /// The defaults of 10 and 3 remain whenever Initialize does not read the value, e.g. the
        /// size after a stored 'duration' limit.
        /// </summary>
        public int RevisionRetentionSize { get; set; } = 10;
        public int RevisionRetentionDuration { get; set; } = 3;
        public ObservableCollection<Tuple<string, int>> RevisionRetentionSizeOptions { get; set; } = new ObservableCollection<Tuple<string, int>>();
        public ObservableCollection<Tuple<string, int>> RevisionRetentionDurationOptions { get; set; } = new ObservableCollection<Tuple<string, int>>();

        /// <summary>
        /// 入力値を保存する
        /// </summary>
        public Dictionary<string, object> Save()
        {
            var form = new Dictionary<string, object>();

            // When revision control is off, only revisionControlled=false is written and the
            // retention values are dropped. Example: Enabled, Size and 5 give
            // {revisionControlled:true, revisionRetentionLimitType:"size",
            // revisionRetentionSize:5}.
            if (RevisionControlled == RevisionControlledEnum.Enabled)
            {
                form["revisionControlled"] = true;
                switch (RevisionRetentionLimitType)
                {
                    case RevisionRetentionLimitTypeEnum.Size:
                        form["revisionRetentionLimitType"] = "size";
                        form["revisionRetentionSize"] = this.RevisionRetentionSize;
                        break;
                    case RevisionRetentionLimitTypeEnum.Duration:
                        form["revisionRetentionLimitType"] = "duration";
                        form["revisionRetentionDuration"] = this.RevisionRetentionDuration;
                        break;
                    case RevisionRetentionLimitTypeEnum.NoLimit:
                        // No limit is encoded as an empty type string, with no size or duration
                        // entry.
                        form["revisionRetentionLimitType"] = "";
                        break;
                }
            }
            else
            {
                form["revisionControlled"] = false;
            }

            return form;
        }

        /// <summary>初期化</summary>
        public override Task Initialize()
        {
            if (JsonUtil.Get<bool>(this.Parent.Info, "revisionControlled"))
            {
                this.RevisionControlled = RevisionControlledEnum.Enabled;
                // Any stored type other than 'size' or 'duration' maps to NoLimit.
                switch (JsonUtil.Get<string>(this.Parent.Info, "revisionRetentionLimitType"))
                {
                    case "size":
                        this.RevisionRetentionLimitType = RevisionRetentionLimitTypeEnum.Size;
                        this.RevisionRetentionSize = JsonUtil.Get<int>(this.Parent.Info, "revisionRetentionSize");
                        break;
                    case "duration":
                        this.RevisionRetentionLimitType = RevisionRetentionLimitTypeEnum.Duration;
                        this.RevisionRetentionDuration = JsonUtil.Get<int>(this.Parent.Info, "revisionRetentionDuration");
                        break;
                    default:
                        this.RevisionRetentionLimitType = RevisionRetentionLimitTypeEnum.NoLimit;
                        break;
                }
            }
            else
            {
                this.RevisionControlled = RevisionControlledEnum.Disabled;
            }

            // 現在の状態を保存
            this._save = this.Save();

            return Task.CompletedTask;
        }

        /// <summary>版が選択されたときの動作 - 版一覧を取得する</summary>
        public override async Task OnSelected()
        {
            // Revisions are fetched only on the first selection, and later selections keep the
            // loaded list. An API error propagates with IsFirstSelected already cleared, so the
            // fetch is not retried.
            if (this.IsFirstSelected)
            {
                this.IsFirstSelected = false;

                var revisions = JsonUtil.GetArray(await this.Parent.Item.Service.Client.ApiGetRevisions(this.Parent.Item.ApiType, this.Parent.Item.Path), "revisions");
                // The array from the API is reversed before display, so its last element appears
                // first.
                revisions.Reverse();
                foreach (var r in revisions)
                {
                    this.RevisionItems.Add(new RevisionItem(JsonUtil.ConvToObject(r)));
                }
            }
        }

        /// <summary>版の参照項目</summary>
        public ObservableCollection<RevisionItem> RevisionItems { get; } = new ObservableCollection<RevisionItem>();

        /// <summary>この画面の「OK」ボタンが押されたとき、画面を閉じる際に呼び出されるメソッド</summary>
        public override async Task<bool> OnApply()
        {
            try
            {
                var form = this.Save();
                // Comparing against the Initialize snapshot avoids an API call when nothing
                // changed. An unknown stored type that became NoLimit is not seen as a change,
                // because the snapshot was also made by Save.
                if (!DictionaryUtil.Equals(this._save, form))
                {
                    _logger.ForDebugEvent()
                        .Message("{form}", form)
                        .Log();
                    // 変更前と変更後で差分が発生した場合の処理
                    await this.Parent.Item.Service.Client.ApiPutInfo(this.Parent.Item.ApiType, this.Parent.Item.Path, form);
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.ForErrorEvent()
                    .Exception(ex)
                    .Log();
                // Returning false tells the dialog that the apply failed, and the user sees the
                // reason through Alert.
                this.Alert($"版管理の設定を更新できませんでした。{ex.Message}");
                return false;
            }
        }
    }
}
