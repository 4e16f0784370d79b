/*
 * Binds tb_file_ssis_conn_parm rows, the SSIS package connection parameters, to
 * file_ssis_conn_parmViewModel through the generic Repository; the constructor forwards its four
 * arguments unchanged.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// SSIS 套件連線參數
    /// </summary>
    public class FileSsisConnParmRepository : Repository<tb_file_ssis_conn_parm, file_ssis_conn_parmViewModel>
    {
        public FileSsisConnParmRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
