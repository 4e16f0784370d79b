using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 檔案匯入設定
    /// </summary>
    public class tb_file_import
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long exec_file_seq { get; set; }
        public string exec_group { get; set; }
        public string file_keyword { get; set; }
        public string note { get; set; }
        public string file_path { get; set; }
        public string file_name { get; set; }
        public string file_format { get; set; }
        public string code_page { get; set; }
        public string column_delimiter { get; set; }
        public string text_qualifier { get; set; }
        public bool first_row_is_header { get; set; }
        public int skip_rows { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
