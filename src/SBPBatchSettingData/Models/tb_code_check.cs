/*
 * Entity assigning a check_type to one column of a table. The three-part key on schemaname,
 * tablename and columnname allows only one check type per column.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 欄位代碼檢查
    /// </summary>
    public class tb_code_check
    {
        [Key, Column(Order = 1)]
        public string schemaname { get; set; }
        [Key, Column(Order = 2)]
        public string tablename { get; set; }
        [Key, Column(Order = 3)]
        public string columnname { get; set; }
        public string check_type { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
