namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 每日內週期排程(tb_sch 之 freq_subday_type 2 秒、4 分、8 時)
    /// </summary>
    public class sch_subday_periodViewModel : schViewModel
    {
    }
}
