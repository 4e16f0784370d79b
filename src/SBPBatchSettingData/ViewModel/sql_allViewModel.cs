using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// SQL 執行設定(含迴圈資料 SQL)
    /// </summary>
    public class sql_allViewModel
    {
        public long exec_table_seq { get; set; }
        public string exec_group { get; set; }
        public int? exec_seq { get; set; }
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string src_schema { get; set; }
        public string src_tablename { get; set; }
        public string sql_statement { get; set; }
        public string for_data_sql_statement { get; set; }
        public string for_lastdata_sql_statement { get; set; }
        public string memo { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
