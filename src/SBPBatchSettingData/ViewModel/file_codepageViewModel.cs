using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案編碼轉換(tb_file)
    /// </summary>
    public class file_codepageViewModel : fileViewModel
    {
    }
}
