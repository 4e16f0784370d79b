using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案作業之郵件附件(tb_file)
    /// </summary>
    public class file_email_attachViewModel : fileViewModel
    {
    }
}
