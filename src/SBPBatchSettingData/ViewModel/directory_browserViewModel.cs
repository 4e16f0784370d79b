/*
 * Carries one folder entry for browsing: a path, a name and an optional last write time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 資料夾：filepath 為其路徑(新增時為上層路徑)，directory_name 為名稱(更名時為新名稱)
    /// </summary>
    public class directory_browserViewModel
    {
        public string filepath { get; set; }
        public string directory_name { get; set; }
        public DateTime? last_write_time { get; set; }
    }
}
