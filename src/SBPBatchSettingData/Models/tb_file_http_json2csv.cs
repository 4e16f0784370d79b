/*
 * Describes one HTTP call whose JSON result becomes a delimited file: URL, remote connection,
 * parameter group, file format, field terminator, function parameter and last data type.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// HTTP JSON 轉 CSV 明細
    /// </summary>
    public class tb_file_http_json2csv
    {
        /// <summary>
        /// No DatabaseGenerated marker here, unlike the caller-supplied exec_file_seq keys in other
        /// models.
        /// </summary>
        [Key]
        public long export_seq { get; set; }
        /// <summary>
        /// Nullable, so a row may stand without a file step number.
        /// </summary>
        public long? exec_file_seq { get; set; }
        public string function_name { get; set; }
        public string filename { get; set; }
        public string remote_conn_id { get; set; }
        public string url { get; set; }
        public string parameter_column_group { get; set; }
        public string file_format_key { get; set; }
        /// <summary>
        /// is_active and exec_seq are nullable; null is a separate state from false or 0, so
        /// readers must decide how to treat it.
        /// </summary>
        public bool? is_active { get; set; }
        public int? exec_seq { get; set; }
        public string function_parameter { get; set; }
        public string field_terminator { get; set; }
        public string last_data_type_key { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
