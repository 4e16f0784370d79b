/*
 * Holds one SQL text for the table setting keyed by exec_table_seq, plus creator and creation
 * time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 資料表執行設定之 SQL 敘述
    /// </summary>
    public class sql_statementViewModel
    {
        public long exec_table_seq { get; set; }
        public string sql_statement { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
