/*
 * Binds tb_file_ssis_parm rows, the SSIS package parameters, to file_ssis_parmViewModel through
 * the generic Repository, adding nothing beyond a constructor that passes its arguments on.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// SSIS 套件參數
    /// </summary>
    public class FileSsisParmRepository : Repository<tb_file_ssis_parm, file_ssis_parmViewModel>
    {
        public FileSsisParmRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
