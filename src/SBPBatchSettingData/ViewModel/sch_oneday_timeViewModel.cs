namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 單次排程(tb_sch 之 freq_type 1)
    /// </summary>
    public class sch_oneday_timeViewModel : schViewModel
    {
    }
}
