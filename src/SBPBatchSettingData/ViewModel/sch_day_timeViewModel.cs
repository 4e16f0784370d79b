namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 每日排程(tb_sch 之 freq_type 4、64、128、256、512)
    /// </summary>
    public class sch_day_timeViewModel : schViewModel
    {
    }
}
