/*
 * Binds tb_file_unzip_set rows, the settings naming files to extract, to file_unzip_spcViewModel
 * through the generic Repository; the constructor passes context, user, repository name and action
 * to the base.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 解壓縮指定檔案設定(tb_file_unzip_set)
    /// </summary>
    public class FileUnZipSpcRepository : Repository<tb_file_unzip_set, file_unzip_spcViewModel>
    {
        public FileUnZipSpcRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
