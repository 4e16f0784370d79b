using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// SSIS 套件設定(僅設定，不執行)
    /// </summary>
    public class tb_file_ssis
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long exec_file_seq { get; set; }
        public string exec_group { get; set; }
        public string file_keyword { get; set; }
        public string note { get; set; }
        public string package_path { get; set; }
        public string package_name { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
