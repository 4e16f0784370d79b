/*
 * A table-to-table setting: schema and table, source schema and table, an import mode key and its
 * text, a where condition, and last-data type and column, ordered by exec_group and exec_seq.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 資料表對資料表執行設定；import_mode 為 import_mode_key 之代碼說明
    /// </summary>
    public class table2tableViewModel
    {
        public long exec_table_seq { get; set; }
        public string exec_group { get; set; }
        /// <summary>
        /// Nullable, unlike exec_table_seq, so a setting need not hold a position in its group.
        /// </summary>
        public int? exec_seq { get; set; }
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string src_schema { get; set; }
        public string src_tablename { get; set; }
        public string import_mode_key { get; set; }
        public string import_mode { get; set; }
        public string where_condition { get; set; }
        public string last_data_type_key { get; set; }
        public string last_data_column_name { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
