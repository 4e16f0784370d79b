/*
 * Plain repository giving file command settings from tb_file rows as file_cmdViewModel through the
 * generic base.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileCmdRepository : Repository<tb_file, file_cmdViewModel>
    {
        public FileCmdRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
