/*
 * Sets the remote connection, connection type and remote path for a file step.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 檔案作業之遠端連線：經 remote_conn_id 連線存取 remote_path
    /// </summary>
    public class tb_ftp_remote
    {
        /// <summary>
        /// Caller-supplied key, so each step has at most one remote setting; a second remote
        /// location for the same step cannot be stored here.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long exec_file_seq { get; set; }
        public string remote_conn_id { get; set; }
        public string conn_type_key { get; set; }
        public string remote_path { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
