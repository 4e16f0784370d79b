/*
 * Carries a key and value string pair, with the creator and an optional creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class code_extViewModel
    {
        public string code_key { get; set; }
        public string code_value { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
