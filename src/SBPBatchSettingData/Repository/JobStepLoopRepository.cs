/*
 * Maps tb_job_step_loop to job_step_loopViewModel through the generic base repository, with no
 * added queries or overrides.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 批次作業步驟迴圈
    /// </summary>
    public class JobStepLoopRepository : Repository<tb_job_step_loop, job_step_loopViewModel>
    {
        public JobStepLoopRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
