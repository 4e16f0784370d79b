/*
 * Pairs eng_name with cht_name as one glossary entry, plus creator and creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class glossaryViewModel
    {
        public string eng_name { get; set; }
        public string cht_name { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
