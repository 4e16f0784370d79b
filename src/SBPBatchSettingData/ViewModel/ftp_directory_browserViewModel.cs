/*
 * Adds to directory_browserViewModel the remote connection id, along with its connection type key
 * and encryption method key.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// FTP 上之資料夾，經連線 remote_conn_id 存取
    /// </summary>
    public class ftp_directory_browserViewModel : directory_browserViewModel
    {
        public string remote_conn_id { get; set; }
        public string conn_type_key { get; set; }
        public string encrypt_method_key { get; set; }
    }
}
