/*
 * Pairs a check table key column with a temp table key column for a program check.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 程式檢查之對應主鍵欄位
    /// </summary>
    public class tb_program_check_pk
    {
        /// <summary>
        /// Key (program_no, column_id): several pairs per program, one per column_id.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public string program_no { get; set; }
        [Key]
        [Column(Order = 1)]
        public int column_id { get; set; }
        public string check_pk_column { get; set; }
        public string temp_pk_column { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
