/*
 * Binds a file setting, by exec_file_seq, to a remote connection id, its connection type key and a
 * remote path, with creator and creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案作業之遠端連線
    /// </summary>
    public class ftp_remoteViewModel
    {
        public long exec_file_seq { get; set; }
        public string remote_conn_id { get; set; }
        public string conn_type_key { get; set; }
        public string remote_path { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
