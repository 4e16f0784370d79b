/*
 * Plain repository giving file copy settings from tb_file rows as file_copyViewModel through the
 * generic base.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileCopyRepository : Repository<tb_file, file_copyViewModel>
    {
        public FileCopyRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
