/*
 * Entity for a user-defined table entry, keyed by schema and table name, with its display name,
 * category text, err_columnname and creator stamp.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 自訂資料表定義
    /// </summary>
    public class tb_table_list
    {
        /// <summary>
        /// Composite key of schemaname then tablename, so the same pair cannot be registered twice.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public string schemaname { get; set; }
        [Key]
        [Column(Order = 1)]
        public string tablename { get; set; }
        public string tablecname { get; set; }
        public string table_cat_desc { get; set; }
        public string err_columnname { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
