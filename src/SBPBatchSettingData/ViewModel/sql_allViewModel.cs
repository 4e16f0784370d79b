using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// SQL 執行設定(含迴圈資料 SQL)，與資料迴圈同
    /// </summary>
    public class sql_allViewModel : forViewModel
    {
    }
}
