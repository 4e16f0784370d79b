using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案管理(tb_file)
    /// </summary>
    public class file_managementViewModel : fileViewModel
    {
    }
}
