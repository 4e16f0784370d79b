namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 排程頻率類型(同 SQL Server sysschedules.freq_type)
    /// </summary>
    public class sch_freq_typeViewModel
    {
        public int freq_type { get; set; }
        public string freq_type_desc { get; set; }
    }
}
