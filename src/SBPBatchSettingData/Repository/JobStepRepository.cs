/*
 * Maps tb_job_step to job_stepViewModel through the generic base repository, with nothing added.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 批次作業步驟
    /// </summary>
    public class JobStepRepository : Repository<tb_job_step, job_stepViewModel>
    {
        public JobStepRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
