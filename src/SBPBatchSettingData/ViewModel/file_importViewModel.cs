using System;

namespace SBPBatchSettingData.ViewModel
{
    public class file_importViewModel
    {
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
