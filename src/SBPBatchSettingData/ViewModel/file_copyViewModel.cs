using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案複製(tb_file)
    /// </summary>
    public class file_copyViewModel : fileViewModel
    {
    }
}
