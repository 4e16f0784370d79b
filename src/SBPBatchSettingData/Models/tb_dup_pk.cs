/*
 * Entity holding, for each table, the sort_by_column_list to apply. The key is schemaname then
 * tablename, so each table has one setting.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 重複主鍵處理：依排序欄位保留第一筆
    /// </summary>
    public class tb_dup_pk
    {
        [Key]
        [Column(Order = 0)]
        public string schemaname { get; set; }
        [Key]
        [Column(Order = 1)]
        public string tablename { get; set; }
        public string sort_by_column_list { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
