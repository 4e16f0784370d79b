/*
 * Entity for one warning check on a table column, storing a check_key and check_value with a memo
 * and creator stamp.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 資料表欄位之警示檢查
    /// </summary>
    public class tb_warning_check
    {
        /// <summary>
        /// The four-part key ends in check_key, so one column can carry several checks but each
        /// check_key only once.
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
        [Key]
        [Column(Order = 3)]
        public string check_key { get; set; }
        public string check_value { get; set; }
        public string memo { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
