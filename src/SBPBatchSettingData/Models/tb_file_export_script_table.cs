/*
 * Entity mapping an export file setting to source tables by schema, table, connection and
 * parameter group, with an export type and a filename.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 檔案匯出指令碼資料表
    /// </summary>
    public class tb_file_export_script_table
    {
        /// <summary>
        /// The key has five parts, in the order exec_file_seq, schemaname, tablename, db_conn_id,
        /// parameter_column_group.
        /// </summary>
        [Key, Column(Order = 0)]
        public long exec_file_seq { get; set; }
        [Key, Column(Order = 1)]
        public string schemaname { get; set; }
        [Key, Column(Order = 2)]
        public string tablename { get; set; }
        [Key, Column(Order = 3)]
        public string db_conn_id { get; set; }
        [Key, Column(Order = 4)]
        public string parameter_column_group { get; set; }
        /// <summary>
        /// This is not a key column here, so each keyed table row carries only one export type.
        /// </summary>
        public string src_export_type_key { get; set; }
        public string filename { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
