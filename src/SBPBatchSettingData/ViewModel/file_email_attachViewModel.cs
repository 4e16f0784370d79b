using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案作業之郵件附件
    /// </summary>
    public class file_email_attachViewModel
    {
        public long exec_file_seq { get; set; }
        public string exec_group { get; set; }
        public string file_keyword { get; set; }
        public string note { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
