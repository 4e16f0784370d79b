/*
 * Lookup pair of one freq_subday_type code and its description text.
 */
namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 排程每日內頻率單位(同 sysschedules.freq_subday_type)
    /// </summary>
    public class sch_freq_subday_typeViewModel
    {
        public int freq_subday_type { get; set; }
        public string freq_subday_type_desc { get; set; }
    }
}
