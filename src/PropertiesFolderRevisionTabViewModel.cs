/*
 * Shows and edits one folder setting, whether the server revises the folder automatically, as a
 * tab of the properties window. Initialize reads the "autoRevision" flag from the parent's
 * already-fetched Info. OnApply sends a put only when the chosen value differs from that flag. It
 * returns true on success or when nothing changed. On failure it logs and alerts, and its false
 * result keeps the window open.
 */
using System;
using System.Threading.Tasks;
using NLog;

namespace home_file_manager;

public class PropertiesFolderRevisionTabViewModel : PropertiesTabViewModel
{
    public AutoRevisionEnum AutoRevision { get; set; }

    public PropertiesFolderRevisionTabViewModel()
    {
        Header = "版の管理";
    }

    public override Task Initialize()
    {
        if (JsonUtil.Get<bool>(Parent!.Info!, "autoRevision"))
        {
            AutoRevision = AutoRevisionEnum.Enabled;
        }
        else
        {
            AutoRevision = AutoRevisionEnum.Disabled;
        }
        return Task.CompletedTask;
    }

    public override Task OnSelected()
    {
        return Task.CompletedTask;
    }

    private static readonly Logger _logger =
        NLog.LogManager.GetCurrentClassLogger();

    public override async Task<bool> OnApply()
    {
        try
        {
            var autoRevision = (AutoRevision == AutoRevisionEnum.Enabled);
            if (autoRevision != JsonUtil.Get<bool>(Parent!.Info!, "autoRevision"))
            {
                await Parent.Item!.Service!.Client!.ApiPutInfo(Parent.Item.ApiType!, Parent.Item.Path!,
                    new()
                    {
                        { "autoRevision", autoRevision },
                    });
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.ForErrorEvent().Exception(ex).Log();
            Alert("版管理の設定を更新できませんでした。" + ex.Message);
            return false;
        }
    }
}
