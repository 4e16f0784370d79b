/*
 * Lookup pair of one freq_relative_interval code and its description text.
 */
namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 排程每月相對週次(同 sysschedules.freq_relative_interval)
    /// </summary>
    public class sch_freq_relative_intervalViewModel
    {
        public int freq_relative_interval { get; set; }
        public string freq_relative_interval_desc { get; set; }
    }
}
