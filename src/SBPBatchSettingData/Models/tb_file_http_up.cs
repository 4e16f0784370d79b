/*
 * Configures one HTTP upload for a file step: which files to send by keyword or name, to which URL
 * over which remote connection, with what parameter group, terminator and function parameter.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// HTTP 上傳步驟
    /// </summary>
    public class tb_file_http_up
    {
        /// <summary>
        /// Caller-supplied key (DatabaseGeneratedOption.None), so each exec_file_seq holds at most
        /// one upload setting.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long exec_file_seq { get; set; }
        public string exec_group { get; set; }
        public string file_keyword { get; set; }
        public string function_name { get; set; }
        public string filename { get; set; }
        public string field_terminator { get; set; }
        public string remote_conn_id { get; set; }
        public string url { get; set; }
        public string parameter_column_group { get; set; }
        /// <summary>
        /// Nullable flag and order: null differs from false or 0.
        /// </summary>
        public bool? is_active { get; set; }
        public int? exec_seq { get; set; }
        public string note { get; set; }
        /// <summary>
        /// Nullable, so a row may carry no upload number.
        /// </summary>
        public long? upload_seq { get; set; }
        public string function_parameter { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
