namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 一段 SQL 敘述
    /// </summary>
    public class stringViewModel
    {
        public string sql_statement { get; set; }
    }
}
