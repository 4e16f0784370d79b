/*
 * Ties tb_file_date_filter rows to file_date_filterViewModel through the generic Repository base
 * and adds no members beyond a pass-through constructor.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileDateFilterRepository : Repository<tb_file_date_filter, file_date_filterViewModel>
    {
        public FileDateFilterRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
