/*
 * Repository for tb_column_type_mapping rows exposed as column_type_mappingViewModel; it only
 * forwards its constructor arguments and relies wholly on the inherited Repository behavior.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 欄位名稱對應之資料型態
    /// </summary>
    public class ColumnTypeMappingRepository : Repository<tb_column_type_mapping, column_type_mappingViewModel>
    {
        public ColumnTypeMappingRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
