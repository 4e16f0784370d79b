/*
 * Plain repository for file column mappings, mapping tb_file_column_mapping rows to
 * file_column_mappingViewModel through the generic base.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileColumnMappingRepository : Repository<tb_file_column_mapping, file_column_mappingViewModel>
    {
        public FileColumnMappingRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
