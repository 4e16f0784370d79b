/*
 * Maps tb_file rows onto file_imageViewModel and exposes the image conversion type codes, read
 * through the base CodesAsync.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 圖檔轉換步驟(tb_file)
    /// </summary>
    public class FileImageRepository : Repository<tb_file, file_imageViewModel>
    {
        public FileImageRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 圖檔轉換類型代碼(tb_code 類別 062)
        /// </summary>
        public Task<List<codeViewModel>> convert_image_typeAsync
        {
            // A getter rather than a stored value, so every read starts a fresh CodesAsync call
            // for code type 062.
            get { return CodesAsync("062"); }
        }
    }
}
