/*
 * Carries one SQL statement for a file setting keyed by exec_file_seq, together with an exec_group
 * string and a file_keyword string.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案處理後執行SQL(tb_file_processed_sql)
    /// </summary>
    public class file_processed_sqlViewModel
    {
        public long exec_file_seq { get; set; }
        public string sql_statement { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        public string exec_group { get; set; }
        public string file_keyword { get; set; }
    }
}
