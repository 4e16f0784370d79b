/*
 * Carries a pairing of program_func_no and ssis_program_set_no strings, with a note and creator
 * details.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class exec_group_functionViewModel
    {
        public string program_func_no { get; set; }
        public string ssis_program_set_no { get; set; }
        public string note { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
