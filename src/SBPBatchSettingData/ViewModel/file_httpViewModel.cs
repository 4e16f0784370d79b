using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// HTTP 步驟(tb_file)
    /// </summary>
    public class file_httpViewModel : fileViewModel
    {
    }
}
