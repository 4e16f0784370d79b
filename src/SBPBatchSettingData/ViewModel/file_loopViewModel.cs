/*
 * Carries one loop row for a file setting, with loop_seq and exec_seq as non-nullable ints and
 * three strings, lc01, lc02 and lc03.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案迴圈變數(tb_file_loop)
    /// </summary>
    public class file_loopViewModel
    {
        public int loop_seq { get; set; }
        public long exec_file_seq { get; set; }
        public int exec_seq { get; set; }
        public string lc01 { get; set; }
        public string lc02 { get; set; }
        public string lc03 { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
