using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 圖檔轉換步驟(tb_file)
    /// </summary>
    public class file_imageViewModel : fileViewModel
    {
    }
}
