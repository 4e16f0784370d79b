/*
 * Carries a table-level setting by schema and table name, with the creator and an optional
 * creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class audit_table_settingsViewModel
    {
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
