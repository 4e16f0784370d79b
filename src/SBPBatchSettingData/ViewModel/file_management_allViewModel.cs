using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案管理(全部)(tb_file)
    /// </summary>
    public class file_management_allViewModel : fileViewModel
    {
    }
}
