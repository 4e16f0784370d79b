/*
 * One code row: its key, type, number and description, as four strings.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class vw_code_checkViewModel
    {
        public string code_key { get; set; }
        public string code_type { get; set; }
        public string code_no { get; set; }
        public string code_desc { get; set; }
    }
}
