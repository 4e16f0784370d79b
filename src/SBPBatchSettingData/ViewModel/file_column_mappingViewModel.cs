/*
 * Carries a link from a table column, named by schema, table and column, to a file_column_name
 * string, with a note and creator details.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案欄位對應(tb_file_column_mapping)
    /// </summary>
    public class file_column_mappingViewModel
    {
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string columnname { get; set; }
        public string file_column_name { get; set; }
        public string note { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
