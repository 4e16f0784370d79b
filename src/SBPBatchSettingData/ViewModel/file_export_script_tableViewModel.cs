/*
 * Links an export job, by exec_file_seq, to a source table and connection, with a parameter column
 * group, source export type key and output file name. Auto-properties only.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案匯出指令碼資料表
    /// </summary>
    public class file_export_script_tableViewModel
    {
        public long exec_file_seq { get; set; }
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string db_conn_id { get; set; }
        public string parameter_column_group { get; set; }
        public string src_export_type_key { get; set; }
        public string filename { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
