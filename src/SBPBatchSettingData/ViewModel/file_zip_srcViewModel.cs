using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 壓縮來源步驟(tb_file)
    /// </summary>
    public class file_zip_srcViewModel : fileViewModel
    {
    }
}
