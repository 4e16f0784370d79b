namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 日期迴圈(Ford)之資料表執行設定
    /// </summary>
    public class fordViewModel : table_setViewModel
    {
    }
}
