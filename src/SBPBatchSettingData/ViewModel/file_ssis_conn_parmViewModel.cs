/*
 * Links an SSIS parameter name to a remote connection id for one file setting, with creator and
 * creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class file_ssis_conn_parmViewModel
    {
        public long exec_file_seq { get; set; }
        public string ssis_parm_name { get; set; }
        public string remote_conn_id { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
