/*
 * Handles tb_program_set rows, the programs a program set contains, as program_setViewModel
 * through the base repository's default same-name projection. All query and write behavior is
 * inherited unchanged.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 程式集所含程式
    /// </summary>
    public class ProgramSetRepository : Repository<tb_program_set, program_setViewModel>
    {
        public ProgramSetRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
