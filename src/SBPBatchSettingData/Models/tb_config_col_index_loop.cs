/*
 * Entity keyed by the string table_index_seq, naming a schema, a table and a column together with
 * the values job01, job02 and job03, its creator and its creation time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 欄位索引迴圈設定
    /// </summary>
    public class tb_config_col_index_loop
    {
        [Key]
        public string table_index_seq { get; set; }
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string columnname { get; set; }
        public string job01 { get; set; }
        public string job02 { get; set; }
        public string job03 { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
