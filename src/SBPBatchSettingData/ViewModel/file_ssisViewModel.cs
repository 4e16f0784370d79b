using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// SSIS 套件(tb_file)
    /// </summary>
    public class file_ssisViewModel : fileViewModel
    {
    }
}
