/*
 * Carries a search-and-replace string pair for one column identified by schema, table and column
 * name, with the creator and creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class data_search_replaceViewModel
    {
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string columnname { get; set; }
        public string search_value { get; set; }
        public string replace_value { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
