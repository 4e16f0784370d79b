/*
 * Carries one date filter per exec_file_seq: a date_format string, plus a start position and an
 * offset as non-nullable ints that read as 0 when unset.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案日期篩選(tb_file_date_filter)
    /// </summary>
    public class file_date_filterViewModel
    {
        public long exec_file_seq { get; set; }
        public string date_format { get; set; }
        public int date_start_pos { get; set; }
        public int date_offset { get; set; }
        public string note { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
