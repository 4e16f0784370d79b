/*
 * Maps tb_file rows onto file_managementViewModel through the generic Repository base, with only a
 * forwarding constructor.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileManagementRepository : Repository<tb_file, file_managementViewModel>
    {
        public FileManagementRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
