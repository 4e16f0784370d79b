namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 每月最後一天排程(tb_sch 之 freq_type 32、freq_relative_interval 16(最後)、freq_interval 8(日))
    /// </summary>
    public class sch_month_lastdaytimeViewModel : schViewModel
    {
    }
}
