/*
 * Maps tb_parameter_column to parameter_columnViewModel through the generic base repository,
 * adding nothing of its own.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 參數群組之參數
    /// </summary>
    public class ParameterColumnRepository : Repository<tb_parameter_column, parameter_columnViewModel>
    {
        public ParameterColumnRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
