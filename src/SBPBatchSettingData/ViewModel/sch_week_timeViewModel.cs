namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 每週排程(tb_sch 之 freq_type 8)
    /// </summary>
    public class sch_week_timeViewModel : schViewModel
    {
    }
}
