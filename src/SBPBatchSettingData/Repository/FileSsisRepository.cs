/*
 * Exposes tb_file rows shaped as file_ssisViewModel for SSIS package steps and relies entirely on
 * the generic Repository; the constructor only forwards its arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// SSIS 套件設定(tb_file)
    /// </summary>
    public class FileSsisRepository : Repository<tb_file, file_ssisViewModel>
    {
        public FileSsisRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
