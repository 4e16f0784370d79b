/*
 * Plain repository for the source rows behind error data, mapping tb_err_data_src rows to
 * err_data_srcViewModel through the generic base.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 錯誤資料之來源列
    /// </summary>
    public class ErrDataSrcRepository : Repository<tb_err_data_src, err_data_srcViewModel>
    {
        public ErrDataSrcRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
