/*
 * Records event data. InsertAsync adds one event and saves it at once, while InsertList only
 * stages several events, so the caller of InsertList has to save afterwards.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 事件資料記錄
    /// </summary>
    public class EventDataLogRepository : Repository<tb_event_data_log, event_data_logViewModel>
    {
        public EventDataLogRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 新增一筆事件並存檔(控制器於新增後不另行存檔)
        /// </summary>
        public new async Task<event_data_logViewModel> InsertAsync(event_data_logViewModel model)
        {
            // The new keyword hides the base InsertAsync, so this version runs only when called
            // through this type. The model returned is the same object that was passed in.
            Insert(model);
            await SaveAsync(string.Format("新增{0}", model.event_group));
            return model;
        }

        /// <summary>
        /// 新增多筆事件
        /// </summary>
        public void InsertList(IEnumerable<event_data_logViewModel> models)
        {
            foreach (event_data_logViewModel model in models)
            {
                Insert(model);
            }
        }
    }
}
