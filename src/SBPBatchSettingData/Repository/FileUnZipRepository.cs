/*
 * Exposes tb_file rows shaped as file_unzipViewModel for unzip steps; all behaviour is inherited
 * from the generic Repository, and the constructor only forwards its arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 解壓縮步驟(tb_file)
    /// </summary>
    public class FileUnZipRepository : Repository<tb_file, file_unzipViewModel>
    {
        public FileUnZipRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
