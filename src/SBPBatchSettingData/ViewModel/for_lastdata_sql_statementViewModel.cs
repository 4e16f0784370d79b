/*
 * Holds the last-data SQL of one For loop, keyed by the table setting's exec_table_seq, with
 * creator and creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 資料迴圈(For)之最後資料 SQL
    /// </summary>
    public class for_lastdata_sql_statementViewModel
    {
        public long exec_table_seq { get; set; }
        public string sql_statement { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
