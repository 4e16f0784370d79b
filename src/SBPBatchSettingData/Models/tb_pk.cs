/*
 * Lists the primary key columns to check for a table, with the kind of check.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 主鍵欄位檢查設定
    /// </summary>
    public class tb_pk
    {
        /// <summary>
        /// Three-part key: each column of a table appears once, with one check_type.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public string schemaname { get; set; }
        [Key]
        [Column(Order = 1)]
        public string tablename { get; set; }
        [Key]
        [Column(Order = 2)]
        public string pk_col { get; set; }
        public string check_type { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
