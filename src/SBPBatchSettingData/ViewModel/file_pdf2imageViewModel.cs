using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// PDF 轉圖檔步驟(tb_file)
    /// </summary>
    public class file_pdf2imageViewModel : fileViewModel
    {
    }
}
