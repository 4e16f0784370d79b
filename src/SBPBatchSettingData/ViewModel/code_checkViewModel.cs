/*
 * Carries a check for one column, named by schema, table and column, with check_type as a plain
 * string and creator details.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class code_checkViewModel
    {
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string columnname { get; set; }
        public string check_type { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
