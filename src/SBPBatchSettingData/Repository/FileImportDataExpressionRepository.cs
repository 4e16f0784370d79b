/*
 * Binds tb_data_expression rows to data_expressionViewModel through the generic Repository base,
 * adding only a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 匯入欄位運算式
    /// </summary>
    public class FileImportDataExpressionRepository : Repository<tb_data_expression, data_expressionViewModel>
    {
        public FileImportDataExpressionRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
