/*
 * Binds named package connection parameters of a file step to remote connection ids.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// SSIS 套件連線參數
    /// </summary>
    public class tb_file_ssis_conn_parm
    {
        /// <summary>
        /// Key (exec_file_seq, ssis_parm_name): each parameter name maps to one remote_conn_id per
        /// step.
        /// </summary>
        [Key, Column(Order = 0)]
        public long exec_file_seq { get; set; }
        [Key, Column(Order = 1)]
        public string ssis_parm_name { get; set; }
        public string remote_conn_id { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
