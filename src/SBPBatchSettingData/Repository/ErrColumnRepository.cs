/*
 * Plain repository for a table's error message column settings, mapping tb_err_column rows to
 * err_columnViewModel through the generic base.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 資料表之錯誤訊息欄位
    /// </summary>
    public class ErrColumnRepository : Repository<tb_err_column, err_columnViewModel>
    {
        public ErrColumnRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
