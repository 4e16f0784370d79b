/*
 * Binds tb_file_proc_item rows to file_proc_itemViewModel through the generic Repository and adds
 * no behaviour; the constructor only forwards its arguments to the base.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileProcItemRepository : Repository<tb_file_proc_item, file_proc_itemViewModel>
    {
        public FileProcItemRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
