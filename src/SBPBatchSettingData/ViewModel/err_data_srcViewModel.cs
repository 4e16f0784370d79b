/*
 * Carries one source line for an execution log entry: exec_log_seq and line_no as longs, the table
 * name and the raw data string.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 錯誤資料之來源列
    /// </summary>
    public class err_data_srcViewModel
    {
        public long exec_log_seq { get; set; }
        public long line_no { get; set; }
        public string tablename { get; set; }
        public string data { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
