/*
 * Entity keyed by column name alone, so a given column name maps to one type key and one type
 * across every table.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 欄位名稱對應之資料型態
    /// </summary>
    public class tb_column_type_mapping
    {
        [Key]
        public string columnname { get; set; }
        public string column_type_key { get; set; }
        public string column_type { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
