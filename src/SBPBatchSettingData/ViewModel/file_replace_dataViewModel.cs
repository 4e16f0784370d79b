using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案資料取代(tb_file)
    /// </summary>
    public class file_replace_dataViewModel : fileViewModel
    {
    }
}
