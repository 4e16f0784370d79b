/*
 * Entity recording one deletion run on a table, keyed by a long sequence, with nullable
 * job_step_log_seq and exec_table_seq references and a status key.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 刪除資料表執行紀錄
    /// </summary>
    public class tb_del_table_exec_log
    {
        [Key]
        public long exec_table_log_seq { get; set; }
        public long? job_step_log_seq { get; set; }
        public long? exec_table_seq { get; set; }
        public string tablename { get; set; }
        public string exec_status_key { get; set; }
        public DateTime? create_time { get; set; }
    }
}
