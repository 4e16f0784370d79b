using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 命令列執行(tb_file)
    /// </summary>
    public class file_cmdViewModel : fileViewModel
    {
    }
}
