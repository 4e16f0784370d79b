using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案匯入(tb_file)
    /// </summary>
    public class file_importViewModel : fileViewModel
    {
    }
}
