/*
 * Repository over tb_file rows shaped as file_pdf2imageViewModel. It adds a lookup of the image
 * conversion type codes used by the PDF-to-image step.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// PDF 轉圖檔步驟(tb_file)
    /// </summary>
    public class FilePdf2ImageRepository : Repository<tb_file, file_pdf2imageViewModel>
    {
        public FilePdf2ImageRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 圖檔轉換類型代碼(tb_code 類別 062)
        /// </summary>
        public Task<List<codeViewModel>> convert_image_typeAsync
        {
            // Each read of this property starts a new CodesAsync call for category 062, since
            // nothing is cached. Await it once and reuse the list.
            get { return CodesAsync("062"); }
        }
    }
}
