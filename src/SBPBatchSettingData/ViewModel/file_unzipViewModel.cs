using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 解壓縮步驟(tb_file)
    /// </summary>
    public class file_unzipViewModel : fileViewModel
    {
    }
}
