/*
 * Maps tb_file_ext_set rows onto file_extensionViewModel through the generic Repository base. It
 * is one of four repositories here over that table.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileExtensionRepository : Repository<tb_file_ext_set, file_extensionViewModel>
    {
        public FileExtensionRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
