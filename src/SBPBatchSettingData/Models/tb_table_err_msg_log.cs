/*
 * Entity for one error message recorded against a table run, with creator and time stamps.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 資料表執行之錯誤訊息
    /// </summary>
    public class tb_table_err_msg_log
    {
        [Key]
        public long err_msg_seq { get; set; }
        /// <summary>
        /// Nullable, so a message row can exist with no exec_table_log_seq value.
        /// </summary>
        public long? exec_table_log_seq { get; set; }
        public string err_msg { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
