/*
 * Pairs check_pk_column with temp_pk_column for one program_no and integer column_id, plus creator
 * and creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 程式檢查之對應主鍵欄位
    /// </summary>
    public class program_check_pkViewModel
    {
        public string program_no { get; set; }
        public int column_id { get; set; }
        public string check_pk_column { get; set; }
        public string temp_pk_column { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
