using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 執行SQL檔案(tb_file)
    /// </summary>
    public class file_sqlViewModel : fileViewModel
    {
    }
}
