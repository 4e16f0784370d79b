using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileProcessedExecGroupRepository : Repository<tb_file_processed_exec_group, file_processed_exec_groupViewModel>
    {
        public FileProcessedExecGroupRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
