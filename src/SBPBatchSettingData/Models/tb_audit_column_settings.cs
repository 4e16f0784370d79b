/*
 * Entity naming one column of an audited table. Its key is schemaname, tablename and columnname in
 * that order, so each column is listed at most once.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 稽核資料表之欄位
    /// </summary>
    public class tb_audit_column_settings
    {
        [Key, Column(Order = 1)]
        public string schemaname { get; set; }
        [Key, Column(Order = 2)]
        public string tablename { get; set; }
        [Key, Column(Order = 3)]
        public string columnname { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
