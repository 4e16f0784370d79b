using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 批次作業步驟執行紀錄(日誌查詢之關聯欄位)
    /// </summary>
    public class tb_job_step_exec_log
    {
        [Key]
        public long job_step_log_seq { get; set; }
        public long? job_log_seq { get; set; }
        public string job_step_id { get; set; }
    }
}
