/*
 * Maps tb_file rows onto file_management_allViewModel through the generic Repository base, with
 * only a forwarding constructor.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileManagementAllRepository : Repository<tb_file, file_management_allViewModel>
    {
        public FileManagementAllRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
