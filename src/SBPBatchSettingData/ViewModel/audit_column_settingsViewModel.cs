/*
 * Carries one column setting identified by schema, table and column names, plus the creator and an
 * optional creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class audit_column_settingsViewModel
    {
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string columnname { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
