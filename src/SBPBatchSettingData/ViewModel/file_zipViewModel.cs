/*
 * Pairs a zip setting, keyed by int zip_seq, with one source execution group, plus creator and
 * creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 壓縮檔來源群組設定(tb_file_zip)
    /// </summary>
    public class file_zipViewModel
    {
        public int zip_seq { get; set; }
        public string src_exec_group { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
