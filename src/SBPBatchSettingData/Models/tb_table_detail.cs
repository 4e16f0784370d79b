/*
 * Entity for one column of a user-defined table, identified by schemaname, tablename and
 * columnname, with its display name, position, type text, nullability, default, key flag and
 * creator stamp.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 自訂資料表之欄位定義；column_id 為欄位順序，is_pk 非 0 為主鍵欄位
    /// </summary>
    public class tb_table_detail
    {
        /// <summary>
        /// Three-part composite key in the Column Order shown, so a table can hold each columnname
        /// only once.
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
        public string columncname { get; set; }
        public int column_id { get; set; }
        /// <summary>
        /// Unlike column_id, this may be null.
        /// </summary>
        public int? col_index { get; set; }
        public string data_type { get; set; }
        public string is_nullable { get; set; }
        public string default_value { get; set; }
        public int is_pk { get; set; }
        public string memo { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
