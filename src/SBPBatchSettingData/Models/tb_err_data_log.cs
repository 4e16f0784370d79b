/*
 * Stores one row per error found while importing data: the file, table and column involved, the
 * error type, key and description, the offending content and an extra column value.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 資料匯入之錯誤資料
    /// </summary>
    public class tb_err_data_log
    {
        [Key]
        public long err_log_seq { get; set; }
        /// <summary>
        /// Nullable, so an error row can be stored without an execution log number; exec_log_seq is
        /// also the key name in tb_file_import_exec_log.
        /// </summary>
        public long? exec_log_seq { get; set; }
        public string filename { get; set; }
        public string tablename { get; set; }
        public string columnname { get; set; }
        public string err_type { get; set; }
        public string err_key { get; set; }
        public string err_desc { get; set; }
        public string err_content { get; set; }
        public string ext_column_value { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
