/*
 * Property bag with no logic. ssis_program_set_desc sits after create_time and, like every string
 * here, stays null unless the code filling the object sets it.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案處理後執行群組(tb_file_processed_exec_group)
    /// </summary>
    public class file_processed_exec_groupViewModel
    {
        public long exec_file_seq { get; set; }
        public string exec_group { get; set; }
        public string ssis_program_set_no { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        public string ssis_program_set_desc { get; set; }
    }
}
