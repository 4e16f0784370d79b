/*
 * Binds tb_file_zip rows, the zip source group settings, to file_zipViewModel through the generic
 * Repository; the constructor only forwards its four arguments to the base.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 壓縮檔來源群組設定(tb_file_zip)
    /// </summary>
    public class FileZipRepository : Repository<tb_file_zip, file_zipViewModel>
    {
        public FileZipRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
