/*
 * Plain schedule repository over tb_sch with schViewModel; unlike the typed schedule repositories
 * it overrides no View filter.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class SchRepository : Repository<tb_sch, schViewModel>
    {
        public SchRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
