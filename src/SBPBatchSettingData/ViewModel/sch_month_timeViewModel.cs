namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 每月排程(tb_sch 之 freq_type 16)
    /// </summary>
    public class sch_month_timeViewModel : schViewModel
    {
    }
}
