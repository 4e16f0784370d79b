/*
 * Carries one target table for an import setting by schema and name, with the connection id,
 * parameter column group, sheet name and sp_name; exec_seq is a non-nullable int.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class file_import_tableViewModel
    {
        public long exec_file_seq { get; set; }
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string db_conn_id { get; set; }
        public string parameter_column_group { get; set; }
        public int exec_seq { get; set; }
        public string sheetname { get; set; }
        public string sp_name { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
