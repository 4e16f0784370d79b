using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案篩選(tb_file)
    /// </summary>
    public class file_filterViewModel : fileViewModel
    {
    }
}
