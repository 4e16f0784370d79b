/*
 * Entity naming, for each table, the one column that holds error messages. The key is schemaname
 * then tablename, so columnname is not part of it and each table has a single entry.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 資料表之錯誤訊息欄位
    /// </summary>
    public class tb_err_column
    {
        [Key]
        [Column(Order = 0)]
        public string schemaname { get; set; }
        [Key]
        [Column(Order = 1)]
        public string tablename { get; set; }
        public string columnname { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
