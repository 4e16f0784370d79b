using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// FTP 下載步驟(tb_file)
    /// </summary>
    public class file_ftp_downViewModel : fileViewModel
    {
    }
}
