using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 檔案作業之郵件附件：exec_group 群組郵件附上檔名含 file_keyword 之檔案
    /// </summary>
    public class tb_file_email_attach
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long exec_file_seq { get; set; }
        public string exec_group { get; set; }
        public string file_keyword { get; set; }
        public string note { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
