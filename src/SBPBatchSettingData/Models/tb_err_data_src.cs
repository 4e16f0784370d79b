/*
 * Keeps the raw source line behind import errors, identified by execution log number and line
 * number.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 錯誤資料之來源列
    /// </summary>
    public class tb_err_data_src
    {
        /// <summary>
        /// Composite key (exec_log_seq, line_no): each line number appears at most once per
        /// execution, so saving the same line twice conflicts.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public long exec_log_seq { get; set; }
        [Key]
        [Column(Order = 1)]
        public long line_no { get; set; }
        public string tablename { get; set; }
        public string data { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
