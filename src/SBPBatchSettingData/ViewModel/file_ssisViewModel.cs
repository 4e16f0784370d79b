using System;

namespace SBPBatchSettingData.ViewModel
{
    public class file_ssisViewModel
    {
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
