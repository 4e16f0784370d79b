/*
 * Binds tb_file_replace_data_item rows to file_replace_data_itemViewModel through the generic
 * Repository with no added members; the constructor only forwards its arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileReplaceDataItemRepository : Repository<tb_file_replace_data_item, file_replace_data_itemViewModel>
    {
        public FileReplaceDataItemRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
