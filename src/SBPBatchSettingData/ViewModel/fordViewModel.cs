using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 日期迴圈(Ford)之資料表執行設定
    /// </summary>
    public class fordViewModel
    {
        public long exec_table_seq { get; set; }
        public string exec_group { get; set; }
        public int? exec_seq { get; set; }
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string src_schema { get; set; }
        public string src_tablename { get; set; }
        public string sp_name { get; set; }
        public string sp_parameter { get; set; }
        public string sql_statement { get; set; }
        public string import_mode_key { get; set; }
        public string where_condition { get; set; }
        public string last_data_type_key { get; set; }
        public string last_data_column_name { get; set; }
        public string memo { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
