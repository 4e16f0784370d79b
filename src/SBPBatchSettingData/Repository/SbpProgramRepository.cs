/*
 * Repository for program records that maps tb_sbp_program rows to sbp_programViewModel, relying on
 * the shared Repository base for every operation.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 程式集
    /// </summary>
    public class SbpProgramRepository : Repository<tb_sbp_program, sbp_programViewModel>
    {
        public SbpProgramRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
