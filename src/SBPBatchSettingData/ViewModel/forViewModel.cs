/*
 * Inherits every member of table_setViewModel and adds the two SQL texts that a For loop setting
 * carries.
 */
namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 資料迴圈(For)：資料表執行設定及其資料來源 SQL、最後資料 SQL
    /// </summary>
    public class forViewModel : table_setViewModel
    {
        public string for_data_sql_statement { get; set; }
        public string for_lastdata_sql_statement { get; set; }
    }
}
