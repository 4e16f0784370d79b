/*
 * Carries a sort_by_column_list for each schema and table as a single string, with creator
 * details.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 重複主鍵處理
    /// </summary>
    public class dup_pkViewModel
    {
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string sort_by_column_list { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
