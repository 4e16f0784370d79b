/*
 * Exposes tb_file rows shaped as file_zip_srcViewModel for zip source steps; all behaviour is
 * inherited from the generic Repository, and the constructor only forwards its arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 壓縮來源步驟(tb_file)
    /// </summary>
    public class FileZipSrcRepository : Repository<tb_file, file_zip_srcViewModel>
    {
        public FileZipSrcRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
