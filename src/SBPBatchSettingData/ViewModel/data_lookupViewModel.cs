/*
 * Carries a lookup for one column, named by schema, table and column, pairing a lookup_src string
 * with a lookup_result string.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class data_lookupViewModel
    {
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string columnname { get; set; }
        public string lookup_src { get; set; }
        public string lookup_result { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
