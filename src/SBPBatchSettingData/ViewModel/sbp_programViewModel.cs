/*
 * An SSIS program set number with a program description, creator and creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class sbp_programViewModel
    {
        public string ssis_program_set_no { get; set; }
        public string program_desc { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
