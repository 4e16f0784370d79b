/*
 * Exposes tb_table_set rows shaped as fordViewModel for date loops, with no join or override,
 * unlike ForRepository and ForsRepository, which add child SQL tables.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 日期迴圈(Ford)之資料表執行設定(tb_table_set)
    /// </summary>
    public class FordRepository : Repository<tb_table_set, fordViewModel>
    {
        public FordRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
