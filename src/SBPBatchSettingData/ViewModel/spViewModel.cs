/*
 * A stored procedure setting for a table: schema and table, source schema and table, procedure
 * name and parameter text, placed by exec_group and exec_seq.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 預存程序執行設定
    /// </summary>
    public class spViewModel
    {
        public long exec_table_seq { get; set; }
        public string exec_group { get; set; }
        /// <summary>
        /// Nullable, so a setting may have no sequence within its group.
        /// </summary>
        public int? exec_seq { get; set; }
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string src_schema { get; set; }
        public string src_tablename { get; set; }
        public string sp_name { get; set; }
        public string sp_parameter { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
