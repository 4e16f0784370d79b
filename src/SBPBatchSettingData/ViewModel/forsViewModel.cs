namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 日期 SQL 迴圈(Fors)：資料表執行設定及其日期 SQL
    /// </summary>
    public class forsViewModel : table_setViewModel
    {
        public string date_sql_statement { get; set; }
    }
}
