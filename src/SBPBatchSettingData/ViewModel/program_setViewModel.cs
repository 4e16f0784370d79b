/*
 * Pairs an SSIS program set number with a program number and description.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class program_setViewModel
    {
        public string ssis_program_set_no { get; set; }
        public string program_no { get; set; }
        public string ssis_program_set_desc { get; set; }
    }
}
