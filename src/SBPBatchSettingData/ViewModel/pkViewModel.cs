/*
 * Names a schema, table and key column together with a check_type for that column, plus creator
 * and creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 主鍵欄位檢查設定
    /// </summary>
    public class pkViewModel
    {
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string pk_col { get; set; }
        public string check_type { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
