/*
 * Binds tb_file_proc rows to file_procViewModel through the generic Repository with nothing added;
 * the constructor just forwards context, user, repository name and action.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileProcRepository : Repository<tb_file_proc, file_procViewModel>
    {
        public FileProcRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
