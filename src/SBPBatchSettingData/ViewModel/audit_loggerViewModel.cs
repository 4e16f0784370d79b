/*
 * Carries one audit log entry: the schema, table and column touched, the row key, the old and new
 * values as strings, an action key, an action string, and who wrote it and when.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class audit_loggerViewModel
    {
        public long seq { get; set; }
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string columnname { get; set; }
        public string keyvalue { get; set; }
        public string oldvalue { get; set; }
        public string newvalue { get; set; }
        public string audit_action_key { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        public string audit_action { get; set; }
    }
}
