/*
 * A code type name paired with its integer column_count.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class vw_code_type_checkViewModel
    {
        public string code_type { get; set; }
        public int column_count { get; set; }
    }
}
