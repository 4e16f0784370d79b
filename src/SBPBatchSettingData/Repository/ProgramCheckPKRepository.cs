/*
 * Maps tb_program_check_pk to program_check_pkViewModel through the generic base repository, with
 * no added behaviour.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 程式檢查之對應主鍵欄位
    /// </summary>
    public class ProgramCheckPKRepository : Repository<tb_program_check_pk, program_check_pkViewModel>
    {
        public ProgramCheckPKRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
