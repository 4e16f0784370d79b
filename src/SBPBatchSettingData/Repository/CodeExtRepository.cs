/*
 * Repository for tb_code_ext rows exposed as code_extViewModel; it only forwards its constructor
 * arguments and keeps all inherited Repository behavior.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 代碼延伸值
    /// </summary>
    public class CodeExtRepository : Repository<tb_code_ext, code_extViewModel>
    {
        public CodeExtRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
