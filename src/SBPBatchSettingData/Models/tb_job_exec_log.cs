using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 批次作業執行紀錄(日誌查詢之關聯欄位)
    /// </summary>
    public class tb_job_exec_log
    {
        [Key]
        public long job_log_seq { get; set; }
        public string ssis_job_no { get; set; }
        public string job01 { get; set; }
        public string job02 { get; set; }
        public string job03 { get; set; }
    }
}
