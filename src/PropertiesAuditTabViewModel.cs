/*
 * Shows an item's audit log inside the properties dialog, in pages of 50 entries. Nothing is
 * fetched until the tab is first selected. After that, each of the five page commands computes a
 * target page, checks it against IntRangeMin and IntRangeMax, and calls Update, which asks the
 * server for one page and refills AuditItems. The page range comes from the total count returned
 * by the last successful fetch. Page and TotalPages change only after a fetch succeeds.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using NLog;
using Vanara.PInvoke;

namespace home_file_manager;

/// <summary>
/// プロパティ操作履歴タブのメインロジッククラス
/// </summary>
public class PropertiesAuditTabViewModel : PropertiesTabViewModel, IIntRange
{
    /// <summary>
    /// logger
    /// </summary>
    private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// 1ページに表示する最大件数
    /// </summary>
    private static readonly int _ItemsPerPage = 50;

    /// <summary>
    /// 最小ページ
    /// </summary>
    public int IntRangeMin { get => 1; }

    /// <summary>
    /// 最大ページ
    /// </summary>
    public int IntRangeMax { get => Math.Max((_totalResults + _ItemsPerPage - 1) / _ItemsPerPage, 1); }

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public PropertiesAuditTabViewModel()
    {
        InitializeCommands();
        Header = "操作履歴";
    }

    /// <summary>
    /// 開いたとき初期処理
    /// </summary>
    public override Task Initialize()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// タブ選択時処理
    /// </summary>
    public override async Task OnSelected()
    {
        // IsFirstSelected makes only the first selection load page 1; later selections keep the
        // page already shown.
        if (IsFirstSelected)
        {
            IsFirstSelected = false;
            await Update(1);
        }
    }

    /// <summary>
    /// 値を親に反映する
    /// </summary>
    public override Task<bool> OnApply()
    {
        // This tab has nothing to apply and always reports success.
        return Task.FromResult(true);
    }

    /// <summary>
    /// 現在のページ
    /// </summary>
    private int _page = 1;

    /// <summary>
    /// 現在のページ
    /// </summary>
    public int Page
    {
        get => _page;
        set
        {
            if (_page != value)
            {
                _page = value;
                OnPropertyChanged(nameof(Page));
            }
        }
    }

    /// <summary>
    /// 総ページ
    /// </summary>
    private string _totalPages = string.Empty;

    /// <summary>
    /// 総ページ
    /// </summary>
    public string TotalPages
    {
        get => _totalPages;
        set
        {
            if (_totalPages != value)
            {
                _totalPages = value;
                OnPropertyChanged(nameof(TotalPages));
            }
        }
    }

    /// <summary>
    /// 操作履歴リスト
    /// </summary>
    public ObservableCollection<AuditItem> AuditItems { get; } = new ObservableCollection<AuditItem>();

    /// <summary>
    /// 総検索件数
    /// </summary>
    private int _totalResults = 0;

    /// <summary>
    /// アクセスログを取得する
    /// </summary>
    private async Task Update(int page)
    {
        try
        {
            // The list is emptied before the request, so a failed request leaves an empty list
            // while Page keeps its previous value.
            AuditItems.Clear();

            // Offset and count are derived from the page number: page 3 asks for 50 entries
            // starting at (3 - 1) * 50 = 100.
            var res = await Parent.Item.Service.Client.ApiGetAuditLogs(Parent.Item.ApiType, Parent.Item.Path, (page - 1) * _ItemsPerPage, _ItemsPerPage);
            // The total drives IntRangeMax, rounded up to whole pages and never below 1. For
            // example, 120 results give (120 + 49) / 50 = 3 pages, and 0 results give 1.
            _totalResults = JsonUtil.Get<int>(res, "totalResults");

            AuditItems.Clear();
            foreach (object item in JsonUtil.GetArray(res, "auditLogs"))
            {
                // Each array element is converted to a dictionary and wrapped in an AuditItem.
                AuditItems.Add(new AuditItem(JsonUtil.ConvToObject(item)));
            }

            Page = page;
            // TotalPages is built after _totalResults is updated, so the page count matches this
            // response.
            TotalPages = $"ページ目 / 全{IntRangeMax}ページ";
        }
        catch (Exception ex)
        {
            // Errors are logged and shown through Alert, so the command itself never throws.
            _logger.ForErrorEvent().Exception(ex).Log();
            Alert($"操作履歴の取得に失敗しました: {ex.Message}");
        }
    }

    /// <summary>
    /// ページの返却値が範囲内か判断
    /// </summary>
    private bool CheckPageRange(int page)
    {
        // The check uses the total from the last fetch. Before any fetch, IntRangeMax is 1, so
        // only page 1 is in range.
        if (page < IntRangeMin)
        {
            return false;
        }
        else if (page > IntRangeMax)
        {
            return false;
        }
        return true;
    }

    #region コマンド
    /// <summary>
    /// コマンド の初期化
    /// </summary>
    private void InitializeCommands()
    {
        PageFirstCommand = new AsyncRelayCommand<object>(PageFirstExecute);
        PageBackCommand = new AsyncRelayCommand<object>(PageBackExecute);
        PageLoadCommand = new AsyncRelayCommand<object>(PageLoadExecute);
        PageNextCommand = new AsyncRelayCommand<object>(PageNextExecute);
        PageLastCommand = new AsyncRelayCommand<object>(PageLastExecute);
    }

    #region PageFirstCommand
    /// <summary>
    /// PageFirstCommand
    /// </summary>
    public AsyncRelayCommand<object> PageFirstCommand { get; private set; } = default!;

    /// <summary>
    /// PageFirstExecute
    /// </summary>
    public async Task PageFirstExecute(object? parameter)
    {
        int page = 1;
        if (CheckPageRange(page))
        {
            await Update(page);
        }
    }
    #endregion

    #region PageBackCommand
    /// <summary>
    /// PageBackCommand
    /// </summary>
    public AsyncRelayCommand<object> PageBackCommand { get; private set; } = default!;

    /// <summary>
    /// PageBackExecute
    /// </summary>
    public async Task PageBackExecute(object? parameter)
    {
        // On page 1 this gives 0, which is out of range, so nothing happens.
        int page = Page - 1;
        if (CheckPageRange(page))
        {
            await Update(page);
        }
    }
    #endregion

    #region PageLoadCommand
    /// <summary>
    /// PageLoadCommand
    /// </summary>
    public AsyncRelayCommand<object> PageLoadCommand { get; private set; } = default!;

    /// <summary>
    /// PageLoadExecute
    /// </summary>
    public async Task PageLoadExecute(object? parameter)
    {
        // Reloads whatever Page currently holds; a value outside the range is ignored.
        int page = Page;
        if (CheckPageRange(page))
        {
            await Update(page);
        }
    }
    #endregion

    #region PageNextCommand
    /// <summary>
    /// PageNextCommand
    /// </summary>
    public AsyncRelayCommand<object> PageNextCommand { get; private set; } = default!;

    /// <summary>
    /// PageNextExecute
    /// </summary>
    public async Task PageNextExecute(object? parameter)
    {
        // A page past the last one known from the previous fetch does nothing.
        int page = Page + 1;
        if (CheckPageRange(page))
        {
            await Update(page);
        }
    }
    #endregion

    #region PageLastCommand
    /// <summary>
    /// PageLastCommand
    /// </summary>
    public AsyncRelayCommand<object> PageLastCommand { get; private set; } = default!;

    /// <summary>
    /// PageLastExecute
    /// </summary>
    public async Task PageLastExecute(object? parameter)
    {
        // The last page is taken from the previous fetch's total. If the server's total has
        // changed since then, Update still requests this page.
        int page = IntRangeMax;
        if (CheckPageRange(page))
        {
            await Update(page);
        }
    }
    #endregion
    #endregion
}
