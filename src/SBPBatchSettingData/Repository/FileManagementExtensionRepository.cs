/*
 * Maps tb_file_ext_set rows onto file_management_extensionViewModel through the generic Repository
 * base, adding only a forwarding constructor.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileManagementExtensionRepository : Repository<tb_file_ext_set, file_management_extensionViewModel>
    {
        public FileManagementExtensionRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
