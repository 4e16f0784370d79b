/*
 * Extends file_browserViewModel with the remote connection id, along with its connection type key
 * and encryption method key.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// FTP 上之檔案，經連線 remote_conn_id 存取
    /// </summary>
    public class ftp_file_browserViewModel : file_browserViewModel
    {
        public string remote_conn_id { get; set; }
        public string conn_type_key { get; set; }
        public string encrypt_method_key { get; set; }
    }
}
