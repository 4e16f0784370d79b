/*
 * Another view of tb_file rows, shaped as file_sqlViewModel, with no behaviour beyond the generic
 * Repository; the constructor only forwards its arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileSqlRepository : Repository<tb_file, file_sqlViewModel>
    {
        public FileSqlRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
