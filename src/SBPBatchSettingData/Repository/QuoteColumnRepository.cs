/*
 * Handles tb_quote_column rows, the columns quoted on export, as quote_columnViewModel through the
 * base repository's default same-name projection. All query and write behavior is inherited
 * unchanged.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 匯出時加引號之欄位
    /// </summary>
    public class QuoteColumnRepository : Repository<tb_quote_column, quote_columnViewModel>
    {
        public QuoteColumnRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
