/*
 * Maps a database column, identified by schema, table and column name, to the column name used in
 * a file.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 檔案欄位對應
    /// </summary>
    public class tb_file_column_mapping
    {
        /// <summary>
        /// Three-part key ordered 0 to 2: each schema, table and column triple maps to exactly one
        /// file_column_name.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public string schemaname { get; set; }
        [Key]
        [Column(Order = 1)]
        public string tablename { get; set; }
        [Key]
        [Column(Order = 2)]
        public string columnname { get; set; }
        public string file_column_name { get; set; }
        public string note { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
