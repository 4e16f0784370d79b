/*
 * Binds tb_file_filter_item rows to file_filter_itemViewModel through the generic Repository base,
 * adding no members beyond a forwarding constructor.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileFilterItemRepository : Repository<tb_file_filter_item, file_filter_itemViewModel>
    {
        public FileFilterItemRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
