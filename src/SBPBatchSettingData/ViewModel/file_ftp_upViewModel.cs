using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// FTP 上傳步驟(tb_file)
    /// </summary>
    public class file_ftp_upViewModel : fileViewModel
    {
    }
}
